/* Stand-in for Windows Installer's msi.dll, built as libmsi.so: the two calls RemovePreviousVersions
 * makes. The installed products are the lines of the text file named by MSI_PRODUCTS:
 * product code, tab, ProductName, tab, InstallLocation. Answers are Windows Installer's codes. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

/* Splits line `index` of the products file into its three fields; 0 when there is no such line. */
static int read_product(int index, char *line, int size, char *fields[3])
{
    const char *path = getenv("MSI_PRODUCTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    int i;

    if (!file)
        return 0;
    for (i = 0; i <= index; i++)
        if (!fgets(line, size, file)) {
            fclose(file);
            return 0;
        }
    fclose(file);
    line[strcspn(line, "\r\n")] = 0;
    fields[0] = line;
    for (i = 1; i < 3; i++) {
        char *tab = strchr(fields[i - 1], '\t');
        fields[i] = tab ? tab + 1 : fields[i - 1] + strlen(fields[i - 1]);
        if (tab)
            *tab = 0;
    }
    return 1;
}

int32_t MsiEnumProductsA(int32_t index, char *productBuf)
{
    char line[4096], *fields[3];

    if (index < 0 || !read_product(index, line, sizeof line, fields))
        return ERROR_NO_MORE_ITEMS;
    snprintf(productBuf, 39, "%s", fields[0]);
    return ERROR_SUCCESS;
}

/* The products file is single-byte text: UTF-16 arguments are narrowed and values widened, one unit a character. */
static void narrow(const uint16_t *wide, char *text, int size)
{
    int i;

    for (i = 0; i < size - 1 && wide[i]; i++)
        text[i] = (char)wide[i];
    text[i] = 0;
}

int32_t MsiGetProductInfoW(const uint16_t *product, const uint16_t *property, uint16_t *valueBuf, int32_t *len)
{
    char line[4096], *fields[3], code[64], name[64];
    const char *value;
    int32_t i, n;

    narrow(product, code, sizeof code);
    narrow(property, name, sizeof name);
    i = 0;
    do
        if (!read_product(i++, line, sizeof line, fields))
            return ERROR_UNKNOWN_PRODUCT;
    while (strcmp(fields[0], code) != 0);
    if (strcmp(name, "ProductName") == 0)
        value = fields[1];
    else if (strcmp(name, "InstallLocation") == 0)
        value = fields[2];
    else
        return ERROR_UNKNOWN_PROPERTY;
    n = (int32_t)strlen(value);
    if (n >= *len) {
        *len = n;
        return ERROR_MORE_DATA;
    }
    for (i = 0; i <= n; i++)
        valueBuf[i] = (unsigned char)value[i];
    *len = n;
    return ERROR_SUCCESS;
}
