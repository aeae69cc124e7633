/*
 * Declares the attribute that marks a method as an unmanaged export, carrying the export name and
 * calling convention that the export methods above supply.
 */
using System;
using System.Runtime.InteropServices;

namespace RGiesecke.DllExport
{
    /// <summary>
    /// AllowMultiple is false, so each method can carry at most one export name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal class DllExportAttribute : Attribute
    {
        private CallingConvention callingConvention;
        private string exportName;

        /// <summary>
        /// Leaves ExportName null and CallingConvention at its default enum value.
        /// </summary>
        public DllExportAttribute()
        {
        }

        /// <summary>
        /// Callers that give only a name get StdCall.
        /// </summary>
        public DllExportAttribute(string exportName)
            : this(exportName, CallingConvention.StdCall)
        {
        }

        public DllExportAttribute(string exportName, CallingConvention callingConvention)
        {
            ExportName = exportName;
            CallingConvention = callingConvention;
        }

        public CallingConvention CallingConvention
        {
            get { return callingConvention; }
            set { callingConvention = value; }
        }

        public string ExportName
        {
            get { return exportName; }
            set { exportName = value; }
        }
    }
}
