/*
 * Provides stdcall entry points for an installer to call, each wrapping its work in a try/catch so
 * failures come back as false or "NA" instead of exceptions. Some entry points use HTTP: one
 * fetches a survey address and opens it in the default browser, and another sends an analytics
 * tracking-image request. Others copy whole registry trees under HKEY_CURRENT_USER through the
 * shared recursive copier, which closes both keys it is given. One enumerates installed MSI
 * products through msi.dll and looks up a product's install location. Helper methods resolve full
 * key paths and copy or rename subkeys.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Net;
using System.IO;
using System.Diagnostics;
using RGiesecke.DllExport;


namespace MSICustomActions
{
    /// <summary>
    /// The class is static, so all state is local to each call and no call order between the
    /// exports is required.
    /// </summary>
    static class UnmanagedExports
    {

        /// <summary>
        /// len is in/out: on input it is the buffer capacity in characters, and on return it holds
        /// the length written or needed.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref Int32 len);

        /// <summary>
        /// Returns 0 while a product exists at the given index, which is what ends the enumeration
        /// loop below.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        static extern Int32 MsiEnumProducts(Int32 iProductIndex, StringBuilder lpProductBuf);

        /// <summary>
        /// Always returns false.
        /// </summary>
        [DllExport("PlaceHolderDontUse", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static bool PlaceHolderDontUse()
        {
            return false;
        }

        /// <summary>
        /// Returns true only after the browser process is started with a valid http or https
        /// address read from the server response; any exception, including one thrown while finding
        /// the browser path, yields false.
        /// </summary>
        [DllExport("CheckUninstallSurvey", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static bool CheckUninstallSurvey()
        {
            try
            {
                //Random number perturbates the IE's default cachening
                Random random = new Random();
                // Gives a value from 0 to 99999 appended as a query parameter, so repeated calls
                // use different URLs.
                int rnd = random.Next(0, 100000);

                var req = new Uri("http://www.vendor.example/install/uninstall/?rnd=" + rnd);
                WebRequest request = WebRequest.Create(req);
                WebResponse response = request.GetResponse();
                Stream data = response.GetResponseStream();
                StreamReader sr = new StreamReader(data);
                string DisplayStr = sr.ReadToEnd();
                response.Close();
                Uri surveyUri;
                // The body is trimmed before parsing, so a trailing newline from the server still
                // produces a usable address; relative URIs and other schemes are rejected.
                if (DisplayStr.Length > 0
                    && Uri.TryCreate(DisplayStr.Trim(), UriKind.Absolute, out surveyUri)
                    && (surveyUri.Scheme == Uri.UriSchemeHttp || surveyUri.Scheme == Uri.UriSchemeHttps))
                {
                    Process HTMLViewer;
                    HTMLViewer = new Process();
                    //this opens the registry and gets the default browser on this system
                    HTMLViewer.StartInfo.FileName = GetDefaultBrowserPath();

                    // The address is wrapped in quotes so it reaches the browser as one argument.
                    HTMLViewer.StartInfo.Arguments = "\"" + surveyUri.AbsoluteUri + "\"";
                    HTMLViewer.Start();
                    return true;
                }
                else return false;
            }
            catch (Exception notused)
            {
                return false;
            }        
        }

        /// <summary>
        /// Returns false when the source key does not exist or on any registry exception, and true
        /// after the whole tree has been copied.
        /// </summary>
        [DllExport("CopyAWSRegistry", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static bool CopyAWSRegistry()
        {
            try
            {
                RegistryKey srcRegKey = Registry.CurrentUser;
                RegistryKey sourceKey = srcRegKey.OpenSubKey("Software\\\\AWS\\\\Weather", true);
                if (sourceKey != null)
                {
                    RegistryKey dstRegKey = Registry.CurrentUser;
                    // CreateSubKey opens the key if it already exists, so repeated runs merge into
                    // it rather than failing.
                    RegistryKey destinationKey = dstRegKey.CreateSubKey("Software\\\\IxraDex\\\\FenteTo");
                    RecurseCopyKey(sourceKey, destinationKey);

                    return true;

                }
                else
                    return false; //no keys to copy from found!

            }
            catch (Exception notused)
            {
                return false;
            }

        }

        /// <summary>
        /// Uses the same success and failure rules as the copy above, with the source and
        /// destination keys swapped for the backup pair.
        /// </summary>
        [DllExport("BackupAlneZaRegistry", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static bool BackupAlneZaRegistry()
        {
            try
            {
                RegistryKey srcRegKey = Registry.CurrentUser;
                RegistryKey sourceKey = srcRegKey.OpenSubKey("Software\\\\IxraDex\\\\FenteTo", true);
                if (sourceKey != null)
                {
                    RegistryKey dstRegKey = Registry.CurrentUser;
                    RegistryKey destinationKey = dstRegKey.CreateSubKey("Software\\\\IxraDex\\\\FenteToBAK");
                    // The backup is merged into FenteToBAK rather than replacing it, because
                    // existing entries there are not removed first.
                    RecurseCopyKey(sourceKey, destinationKey);

                    return true;
                }
                else
                    return false; //no keys to copy from found!

            }
            catch (Exception notused)
            {
                return false;
            }

        }

        /// <summary>
        /// Returns false on every path, including normal completion of the loop.
        /// </summary>
        [DllExport("RemovePreviousVersions", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static bool RemovePreviousVersions()
        {
            try
            {

                // A product code is a 38-character braced GUID, so 39 leaves room for the
                // terminating null.
                StringBuilder sProductCode = new StringBuilder(39);
                Int32 iProductIndex = 0;


                // The post-increment means indexes 0, 1, 2, and so on are queried until
                // MsiEnumProducts reports a nonzero status.
                while (0 == MsiEnumProducts(iProductIndex++, sProductCode))
                {
                    // Reset on each pass because MsiGetProductInfo overwrites it with the returned
                    // length.
                    Int32 productNameBufferSize = 512;
                    StringBuilder productName = new StringBuilder(productNameBufferSize);
                                        
                    MsiGetProductInfo(sProductCode.ToString(), "ProductName", productName, ref productNameBufferSize);
                    // The match is exact and case-sensitive, so only a product named exactly
                    // "FenteTo" gets its location looked up.
                    if (productName.ToString().Equals("FenteTo"))
                    {
                        //If the "FenteTo" product is found, find its install location

                        Int32 installLocationBufferSize = 1024;
                        StringBuilder installLocation = new StringBuilder(installLocationBufferSize);

                        MsiGetProductInfo(sProductCode.ToString(), "InstallLocation", installLocation, ref installLocationBufferSize);
                    }
                }
                return false;
            }
            catch (Exception notused)
            {
                return false;
            }

        }

        /// <summary>
        /// Returns the cache-buster sent with the request on success, or "NA" if building the URL
        /// or making the request throws.
        /// </summary>
        [DllExport("callGA", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        [STAThread]
        private static string callGA(string pageName, string visitorID, string hid,string ts )
        {
            try
            {
                // Generate a cachebuster for the GA tracking image
                //We need a value that is random between 0 and 1 and then multiply with "2 147 483 647" so we can round it 
                Random rand = new Random();
                double randomFraction = rand.NextDouble(); //generate the random fraction
                // NextDouble is in [0, 1), so the result ranges from 0 to 2147483646; for example,
                // 0.5 gives 1073741823.
                int randomNumber = (int)(randomFraction * int.MaxValue);
                string cacheBuster = randomNumber.ToString();
                Uri urlGAImage = null;
                // Each case differs only in the page path parameter; unknown names fall to
                // default, which reports the welcome page.
                switch (pageName)
                {
                    case "welcome":
                    urlGAImage = new Uri("http://www.google-analytics.com/__utm.gif?utmwv=5.2.4&utms=1&utmn=" + cacheBuster + "&utmhn=www.vendor-app.example&utme=8(partner999)9(channel999)11(2)&utmcs=ISO-8859-1&utmsr=1680x1050&utmvp=1191x576&utmsc=24-bit&utmul=en&utmje=1&utmfl=11.1%20r102&utmhid=" + hid + "&utmr=-&utmp=%2Finstall%2Fwelcome&utmac=UA-00000000-1&utmcc=__utma%3D1." + visitorID + "."+ ts  + "."+ ts + "."+ ts + ".1%3B%2B__utmz%3D1."+ ts + ".1.1.utmcsr%3Dpartner999%7Cutmccn%3Dfenteto%7Cutmcmd%3Dchannel999%7Cutmctr%3Dtest2%3B");
                    break;

                case "EULA":
                    urlGAImage = new Uri("http://www.google-analytics.com/__utm.gif?utmwv=5.2.4&utms=1&utmn=" + cacheBuster + "&utmhn=www.vendor-app.example&utme=8(partner999)9(channel999)11(2)&utmcs=ISO-8859-1&utmsr=1680x1050&utmvp=1191x576&utmsc=24-bit&utmul=en&utmje=1&utmfl=11.1%20r102&utmhid=" + hid + "&utmr=-&utmp=%2Finstall%2Feula&utmac=UA-00000000-1&utmcc=__utma%3D1." + visitorID + "." + ts + "." + ts + "." + ts + ".1%3B%2B__utmz%3D1." + ts + ".1.1.utmcsr%3Dpartner999%7Cutmccn%3Dfenteto%7Cutmcmd%3Dchannel999%7Cutmctr%3Dtest2%3B");
                    break;

                case "asktoolbar":
                    urlGAImage = new Uri("http://www.google-analytics.com/__utm.gif?utmwv=5.2.4&utms=1&utmn=" + cacheBuster + "&utmhn=www.vendor-app.example&utme=8(partner999)9(channel999)11(2)&utmcs=ISO-8859-1&utmsr=1680x1050&utmvp=1191x576&utmsc=24-bit&utmul=en&utmje=1&utmfl=11.1%20r102&utmhid=" + hid + "&utmr=-&utmp=%2Finstall%2Fbundle-channel&utmac=UA-00000000-1&utmcc=__utma%3D1." + visitorID + "." + ts + "." + ts + "." + ts + ".1%3B%2B__utmz%3D1." + ts + ".1.1.utmcsr%3Dpartner999%7Cutmccn%3Dfenteto%7Cutmcmd%3Dchannel999%7Cutmctr%3Dtest2%3B");
                    break;

                case "customize":
                    urlGAImage = new Uri("http://www.google-analytics.com/__utm.gif?utmwv=5.2.4&utms=1&utmn=" + cacheBuster + "&utmhn=www.vendor-app.example&utme=8(partner999)9(channel999)11(2)&utmcs=ISO-8859-1&utmsr=1680x1050&utmvp=1191x576&utmsc=24-bit&utmul=en&utmje=1&utmfl=11.1%20r102&utmhid=" + hid + "&utmr=-&utmp=%2Finstall%2Fcustomize&utmac=UA-00000000-1&utmcc=__utma%3D1." + visitorID + "." + ts + "." + ts + "." + ts + ".1%3B%2B__utmz%3D1." + ts + ".1.1.utmcsr%3Dpartner999%7Cutmccn%3Dfenteto%7Cutmcmd%3Dchannel999%7Cutmctr%3Dtest2%3B");
                    break;

                case "complete":
                    urlGAImage = new Uri("http://www.google-analytics.com/__utm.gif?utmwv=5.2.4&utms=1&utmn=" + cacheBuster + "&utmhn=www.vendor-app.example&utme=8(partner999)9(channel999)11(2)&utmcs=ISO-8859-1&utmsr=1680x1050&utmvp=1191x576&utmsc=24-bit&utmul=en&utmje=1&utmfl=11.1%20r102&utmhid=" + hid + "&utmr=-&utmp=%2Finstall%2Fcomplete&utmac=UA-00000000-1&utmcc=__utma%3D1." + visitorID + "." + ts + "." + ts + "." + ts + ".1%3B%2B__utmz%3D1." + ts + ".1.1.utmcsr%3Dpartner999%7Cutmccn%3Dfenteto%7Cutmcmd%3Dchannel999%7Cutmctr%3Dtest2%3B");
                    break;

                case "install":
                    // Unlike the page cases, this builds an event hit (utmt=event with an event
                    // value in utme) and sends no page path.
                    urlGAImage = new Uri("http://www.google-analytics.com/__utm.gif?utmwv=5.2.4&utms=2&utmn=" + cacheBuster + "&utmhn=www.vendor-app.example&utmt=event&utme=5(partner999*channel999*installed)8(partner999)9(channel999)11(2)&utmcs=ISO-8859-1&utmsr=1680x1050&utmvp=1191x576&utmsc=24-bit&utmul=en&utmje=1&utmfl=11.1%20r102&utmhid=" + hid + "&utmr=-&utmac=UA-00000000-1&utmcc=__utma%3D1." + visitorID + "." + ts + "." + ts + "." + ts + ".1%3B%2B__utmz%3D1." + ts + ".1.1.utmcsr%3Dpartner999%7Cutmccn%3Dfenteto%7Cutmcmd%3Dchannel999%7Cutmctr%3Dtest2%3B");
                    break;

                default:
                    urlGAImage = new Uri("http://www.google-analytics.com/__utm.gif?utmwv=5.2.4&utms=1&utmn=" + cacheBuster + "&utmhn=www.vendor-app.example&utme=8(partner999)9(channel999)11(2)&utmcs=ISO-8859-1&utmsr=1680x1050&utmvp=1191x576&utmsc=24-bit&utmul=en&utmje=1&utmfl=11.1%20r102&utmhid=" + hid + "&utmr=-&utmp=%2Finstall%2Fwelcome&utmac=UA-00000000-1&utmcc=__utma%3D1." + visitorID + "." + ts + "." + ts + "." + ts + ".1%3B%2B__utmz%3D1." + ts + ".1.1.utmcsr%3Dpartner999%7Cutmccn%3Dfenteto%7Cutmcmd%3Dchannel999%7Cutmctr%3Dtest2%3B");
                    break;
                }
                // Call the tracking image

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlGAImage.AbsoluteUri);
                request.Method = "GET";
                // These request headers are sent in place of the framework defaults.
                request.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 6.1;) Gecko/20100401 Firefox/1.0";
                request.Accept = "image/png,image/*";
                WebResponse response = request.GetResponse();
                // The response body is not read; the call counts as a success once a response
                // arrives.
                response.Close();

                return cacheBuster;
            }
            catch (Exception notused)
            {
                return "NA";
            }
        }


        /// <summary>
        /// Takes the text between the first pair of double quotes in the HTML open command; for
        /// example, "\"C:\\b\\browser.exe\" -- \"%1\"" yields C:\b\browser.exe. An unquoted command
        /// leaves no element at index 1 and throws.
        /// </summary>
        private static string GetDefaultBrowserPath()
        {
            string key = @"htmlfile\shell\open\command";
            using (RegistryKey registrykey = Registry.ClassesRoot.OpenSubKey(key, false))
                return ((string)registrykey.GetValue(null, null)).Split('"')[1];
        }

        /// <summary>
        /// Resolves a full path such as HKEY_CURRENT_USER\Software\X by splitting it into the root
        /// name "HKEY_CURRENT_USER" and the relative path "Software\X". Returns null for an empty
        /// path, an unrecognised root, or any exception.
        /// </summary>
        public static RegistryKey OpenKeyFromPath(string keyPath, bool writableKey)
        {
            if (string.IsNullOrEmpty(keyPath))
                return null;

            string[] keySplitParts = keyPath.Split('\\');

            // If length eq 1 means the given path refers to a base key, like HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE
            string baseKeyPath = keySplitParts[0];
            
            // Everything after the first backslash is kept intact, so deeper levels pass to
            // OpenSubKey as one relative path.
            string subKeyPath = keyPath.IndexOf('\\') == -1 ? keyPath : keyPath.Substring(keyPath.IndexOf('\\') + 1);
            try
            {
                if (keySplitParts.Length == 1)
                {
                    // Return the correct base key
                    if (baseKeyPath == Registry.ClassesRoot.Name)
                        return Registry.ClassesRoot;
                    if (baseKeyPath == Registry.CurrentUser.Name)
                        return Registry.CurrentUser;
                    if (baseKeyPath == Registry.LocalMachine.Name)
                        return Registry.LocalMachine;
                    if (baseKeyPath == Registry.Users.Name)
                        return Registry.Users;
                }
                else
                {
                    // Open the sub key
                    if (baseKeyPath == Registry.ClassesRoot.Name)
                        return Registry.ClassesRoot.OpenSubKey(subKeyPath, writableKey);
                    if (baseKeyPath == Registry.CurrentUser.Name)
                        return Registry.CurrentUser.OpenSubKey(subKeyPath, writableKey);
                    if (baseKeyPath == Registry.LocalMachine.Name)
                        return Registry.LocalMachine.OpenSubKey(subKeyPath, writableKey);
                    if (baseKeyPath == Registry.Users.Name)
                        return Registry.Users.OpenSubKey(subKeyPath, writableKey);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The copy must finish before DeleteSubKeyTree runs; reversing the order would delete the
        /// only copy. Exceptions propagate to the caller, and true is returned otherwise.
        /// </summary>
        public static bool RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName)
        {   
            CopyKey(parentKey, subKeyName, newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);
            parentKey.Flush();
            return true;
        }

        /// <summary>
        /// Both keys are closed by RecurseCopyKey, so neither handle can be used after this
        /// returns.
        /// </summary>
        public static bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            //Create new key
            RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName);

            //Open the sourceKey we are copying from
            RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy, true);

            RecurseCopyKey(sourceKey, destinationKey);

            return true;
        }

        /// <summary>
        /// Copies every value and then every subkey depth-first, then closes both keys, so callers
        /// must not reuse either handle afterwards.
        /// </summary>
        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            //copy all the values
            string[] valueNames = sourceKey.GetValueNames();
            foreach (string valueName in valueNames)
            {
                // DoNotExpandEnvironmentNames, together with the kind read next, keeps
                // ExpandString data such as %TEMP% unexpanded in the copy.
                object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            //For Each subKey
            //Create a new subKey on destinationKey
            //Call myself
            string[] subKeyNames = sourceKey.GetSubKeyNames();
            foreach (string subKeyName in subKeyNames)
            {
                // Each child pair is closed by the recursive call itself, which keeps handles from
                // building up across deep trees.
                RegistryKey sourceSubKey = sourceKey.OpenSubKey(subKeyName, true);
                RegistryKey destSubKey = destinationKey.CreateSubKey(subKeyName);
                RecurseCopyKey(sourceSubKey, destSubKey);
            }
            sourceKey.Close();
            destinationKey.Close();
        }
    }
}
