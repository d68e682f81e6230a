/*
 * Stand-in for Windows Installer (msi.dll) on Linux: the eight functions that src/MsiInterop.cs
 * imports for the upgrade job, built as libmsi.so beside CommonInstallPlugin.dll, where Mono
 * looks for "msi" first. The machine's installed products are the .msi packages in the folder
 * that the environment variable MSI_PACKAGES names; all database work is handed to Debian's
 * libmsi. Handles are the libmsi GObjects themselves. Strings arrive as UTF-8, sizes in bytes.
 */
#include <string.h>
#include <glib.h>
#include <libmsi.h>

/* Windows Installer's codes, as MsiInterop.MsiError names them. */
enum
{
    NoError = 0,
    InvalidHandle = 6,
    InvalidParameter = 87,
    OpenFailed = 110,
    MoreData = 234,
    NoMoreItems = 259,
    UnknownProduct = 1605,
    UnknownProperty = 1608,
    BadQuerySyntax = 1615,
    FunctionFailed = 1627
};

/* MsiInterop.MsiDbPersistMode.Transact */
enum { Transact = 1 };

static gint compare_paths(gconstpointer a, gconstpointer b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The paths of the installed packages: the .msi files in MSI_PACKAGES, sorted by name. */
static GPtrArray *installed_packages(void)
{
    GPtrArray *paths = g_ptr_array_new_with_free_func(g_free);
    const char *folder = g_getenv("MSI_PACKAGES");
    GDir *dir = folder ? g_dir_open(folder, 0, NULL) : NULL;
    const char *name;

    while (dir && (name = g_dir_read_name(dir)))
    {
        if (g_str_has_suffix(name, ".msi"))
            g_ptr_array_add(paths, g_build_filename(folder, name, NULL));
    }
    if (dir)
        g_dir_close(dir);
    g_ptr_array_sort(paths, compare_paths);
    return paths;
}

/* The value of a row of the package's Property table, or NULL; the caller frees it. */
static char *package_property(const char *path, const char *property)
{
    char *value = NULL;
    LibmsiDatabase *db = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    LibmsiQuery *query = db ? libmsi_query_new(db, "SELECT `Value` FROM `Property` WHERE `Property` = ?", NULL) : NULL;
    LibmsiRecord *param = libmsi_record_new(1);

    libmsi_record_set_string(param, 1, property);
    if (query && libmsi_query_execute(query, param, NULL))
    {
        LibmsiRecord *row = libmsi_query_fetch(query, NULL);
        if (row)
        {
            value = libmsi_record_get_string(row, 1);
            g_object_unref(row);
        }
        libmsi_query_close(query, NULL);
    }
    g_object_unref(param);
    if (query)
        g_object_unref(query);
    if (db)
        g_object_unref(db);
    return value;
}

/* The index-th installed product whose UpgradeCode is upgradeCode, its ProductCode copied into
 * product (39 bytes, as for a GUID in braces); NoMoreItems past the last one. */
unsigned int MsiEnumRelatedProducts(const char *upgradeCode, unsigned int reserved, unsigned int index, char *product)
{
    GPtrArray *paths = installed_packages();
    unsigned int found = 0, result = NoMoreItems;

    for (guint i = 0; i < paths->len && result == NoMoreItems; i++)
    {
        char *code = package_property(paths->pdata[i], "UpgradeCode");
        if (code && g_strcmp0(code, upgradeCode) == 0 && found++ == index)
        {
            char *productCode = package_property(paths->pdata[i], "ProductCode");
            g_strlcpy(product, productCode ? productCode : "", 39);
            g_free(productCode);
            result = NoError;
        }
        g_free(code);
    }
    g_ptr_array_unref(paths);
    return result;
}

/* ProductName, VersionString or LocalPackage of an installed product. *size gives the buffer's
 * size and comes back as the value's length; MoreData when the value does not fit. */
unsigned int MsiGetProductInfo(const char *product, const char *property, char *value, unsigned int *size)
{
    GPtrArray *paths = installed_packages();
    const char *path = NULL;
    char *answer = NULL;
    unsigned int result = UnknownProduct;

    for (guint i = 0; i < paths->len && !path; i++)
    {
        char *code = package_property(paths->pdata[i], "ProductCode");
        if (code && g_strcmp0(code, product) == 0)
            path = paths->pdata[i];
        g_free(code);
    }
    if (path)
    {
        if (strcmp(property, "ProductName") == 0)
            answer = package_property(path, "ProductName");
        else if (strcmp(property, "VersionString") == 0)
            answer = package_property(path, "ProductVersion");
        else if (strcmp(property, "LocalPackage") == 0)
            answer = g_strdup(path);
        result = answer ? NoError : UnknownProperty;
    }
    if (answer)
    {
        unsigned int length = strlen(answer);
        if (length >= *size)
            result = MoreData;
        else
            memcpy(value, answer, length + 1);
        *size = length;
        g_free(answer);
    }
    g_ptr_array_unref(paths);
    return result;
}

/* Opens a package for edits that only MsiDatabaseCommit keeps. */
unsigned int MsiOpenDatabase(const char *path, int persist, LibmsiDatabase **handle)
{
    *handle = NULL;
    if (persist != Transact)
        return InvalidParameter;
    *handle = libmsi_database_new(path, LIBMSI_DB_FLAGS_TRANSACT, NULL, NULL);
    return *handle ? NoError : OpenFailed;
}

unsigned int MsiDatabaseOpenView(LibmsiDatabase *database, const char *query, LibmsiQuery **view)
{
    *view = NULL;
    if (!database)
        return InvalidHandle;
    *view = libmsi_query_new(database, query, NULL);
    return *view ? NoError : BadQuerySyntax;
}

unsigned int MsiViewExecute(LibmsiQuery *view, LibmsiRecord *record)
{
    if (!view)
        return InvalidHandle;
    return libmsi_query_execute(view, record, NULL) ? NoError : FunctionFailed;
}

unsigned int MsiViewClose(LibmsiQuery *view)
{
    if (!view)
        return InvalidHandle;
    return libmsi_query_close(view, NULL) ? NoError : FunctionFailed;
}

unsigned int MsiCloseHandle(GObject *handle)
{
    if (!handle)
        return InvalidHandle;
    g_object_unref(handle);
    return NoError;
}

unsigned int MsiDatabaseCommit(LibmsiDatabase *database)
{
    if (!database)
        return InvalidHandle;
    return libmsi_database_commit(database, NULL) ? NoError : FunctionFailed;
}
