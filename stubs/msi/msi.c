/*
 * Stand-in for Windows Installer's msi.dll (not available on these machines).
 * Exports the msi.dll functions that InstallerLibrary (003) and FixRegTables (005) import,
 * answers with the Win32 codes those callers expect, and hands the database work on to
 * Debian's libmsi. Mono loads it for "msi.dll" through the dllmap in msi.dll.config.
 */
#include <stdlib.h>
#include <string.h>
#include <libmsi.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_OPEN_FAILED 110
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_FUNCTION_FAILED 1627
#define ERROR_DATATYPE_MISMATCH 1629

/* Database open modes as MsiOpenDatabase takes them (MSIDBOPEN_*). */
enum { MODE_READONLY, MODE_TRANSACT, MODE_DIRECT, MODE_CREATE, MODE_CREATEDIRECT };

typedef enum { H_FREE, H_DATABASE, H_VIEW, H_RECORD } HandleKind;

typedef struct {
    HandleKind kind;
    GObject *object;
    /* A database opened for writing in place: libmsi drops the file when such a database is
       closed uncommitted, so its first content is kept here and put back then. */
    char *path;
    gchar *original;
    gsize originalLength;
} Handle;

/* Handles are never reused, so closing one twice can't close another object. */
static Handle *handles;
static size_t handleCount;
static LibmsiRecord *lastError;

static void *new_handle(HandleKind kind, gpointer object)
{
    handles = realloc(handles, (handleCount + 1) * sizeof(Handle));
    memset(&handles[handleCount], 0, sizeof(Handle));
    handles[handleCount].kind = kind;
    handles[handleCount].object = object;
    return (void *)(size_t)++handleCount;
}

static GObject *get_handle(void *h, HandleKind kind)
{
    size_t i = (size_t)h;
    if (i == 0 || i > handleCount || handles[i - 1].kind != kind)
        return NULL;
    return handles[i - 1].object;
}

/* Keeps the outcome of a call for MsiGetLastErrorRecord, as msi.dll does, and gives the caller its
   code: a success clears the record; a failure leaves one of libmsi's error code and message, or,
   where libmsi gave no error, of the code returned and the detail given. */
static unsigned int last_error(unsigned int code, GError *error, const char *detail)
{
    const char *text = error != NULL ? error->message : detail;
    if (lastError != NULL)
        g_object_unref(lastError);
    lastError = NULL;
    if (code == ERROR_SUCCESS)
        return code;
    lastError = libmsi_record_new(text != NULL ? 2 : 1);
    libmsi_record_set_int(lastError, 1, error != NULL ? error->code : (int)code);
    if (text != NULL)
        libmsi_record_set_string(lastError, 2, text);
    if (error != NULL)
        g_error_free(error);
    return code;
}

/* Windows paths reach here as the callers build them: their backslashes become slashes. */
static char *unix_path(const char *path)
{
    char *copy = g_strdup(path), *c;
    for (c = copy; c != NULL && *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

static unsigned int open_database(const char *path, guint flags, const char *persist, void **phDatabase)
{
    GError *error = NULL;
    LibmsiDatabase *db;
    char *dbPath, *persistPath;
    *phDatabase = NULL;
    if (path == NULL)
        return last_error(ERROR_INVALID_PARAMETER, NULL, NULL);
    dbPath = unix_path(path);
    persistPath = unix_path(persist);
    db = libmsi_database_new(dbPath, flags, persistPath, &error);
    if (db != NULL) {
        *phDatabase = new_handle(H_DATABASE, db);
        if (persistPath != NULL && strcmp(dbPath, persistPath) == 0 && !(flags & LIBMSI_DB_FLAGS_CREATE)) {
            Handle *h = &handles[handleCount - 1];
            h->path = g_strdup(dbPath);
            g_file_get_contents(dbPath, &h->original, &h->originalLength, NULL);
        }
    }
    g_free(dbPath);
    g_free(persistPath);
    return last_error(db == NULL ? ERROR_OPEN_FAILED : ERROR_SUCCESS, error, path);
}

/* MsiOpenDatabase with a numeric mode; Mono passes the mode as the pointer-sized argument. */
unsigned int MsiOpenDatabase(const char *szDatabasePath, const char *szPersist, void **phDatabase)
{
    unsigned int mode = (unsigned int)(size_t)szPersist;
    if (mode > MODE_CREATEDIRECT)
        /* a real path: changes go there on commit */
        return open_database(szDatabasePath, LIBMSI_DB_FLAGS_TRANSACT, szPersist, phDatabase);
    switch (mode) {
    case MODE_READONLY:
        return open_database(szDatabasePath, LIBMSI_DB_FLAGS_READONLY, NULL, phDatabase);
    case MODE_TRANSACT:
        return open_database(szDatabasePath, LIBMSI_DB_FLAGS_TRANSACT, szDatabasePath, phDatabase);
    case MODE_DIRECT:
        return open_database(szDatabasePath, 0, szDatabasePath, phDatabase);
    default:
        return open_database(szDatabasePath, LIBMSI_DB_FLAGS_CREATE, szDatabasePath, phDatabase);
    }
}

unsigned int MsiCloseHandle(void *hAny)
{
    size_t i = (size_t)hAny;
    if (i == 0)
        return ERROR_SUCCESS;
    if (i > handleCount || handles[i - 1].kind == H_FREE)
        return ERROR_INVALID_HANDLE;
    if (handles[i - 1].kind == H_VIEW)
        libmsi_query_close(LIBMSI_QUERY(handles[i - 1].object), NULL);
    g_object_unref(handles[i - 1].object);
    if (handles[i - 1].original != NULL)
        g_file_set_contents(handles[i - 1].path, handles[i - 1].original, handles[i - 1].originalLength, NULL);
    g_free(handles[i - 1].path);
    g_free(handles[i - 1].original);
    handles[i - 1].kind = H_FREE;
    handles[i - 1].object = NULL;
    return ERROR_SUCCESS;
}

unsigned int MsiDatabaseOpenView(void *hDatabase, const char *szQuery, void **phView)
{
    GError *error = NULL;
    LibmsiDatabase *db = (LibmsiDatabase *)get_handle(hDatabase, H_DATABASE);
    LibmsiQuery *query;
    *phView = NULL;
    if (db == NULL)
        return last_error(ERROR_INVALID_HANDLE, NULL, NULL);
    query = libmsi_query_new(db, szQuery, &error);
    if (query == NULL)
        return last_error(ERROR_BAD_QUERY_SYNTAX, error, NULL);
    *phView = new_handle(H_VIEW, query);
    return last_error(ERROR_SUCCESS, NULL, NULL);
}

unsigned int MsiViewExecute(void *hView, void *hRecord)
{
    GError *error = NULL;
    LibmsiQuery *query = (LibmsiQuery *)get_handle(hView, H_VIEW);
    LibmsiRecord *params = NULL;
    if (query == NULL)
        return last_error(ERROR_INVALID_HANDLE, NULL, NULL);
    if (hRecord != NULL && (params = (LibmsiRecord *)get_handle(hRecord, H_RECORD)) == NULL)
        return last_error(ERROR_INVALID_HANDLE, NULL, NULL);
    if (!libmsi_query_execute(query, params, &error))
        return last_error(ERROR_FUNCTION_FAILED, error, NULL);
    return last_error(ERROR_SUCCESS, NULL, NULL);
}

unsigned int MsiViewFetch(void *hView, void **phRecord)
{
    GError *error = NULL;
    LibmsiQuery *query = (LibmsiQuery *)get_handle(hView, H_VIEW);
    LibmsiRecord *record;
    *phRecord = NULL;
    if (query == NULL)
        return ERROR_INVALID_HANDLE;
    record = libmsi_query_fetch(query, &error);
    if (record == NULL)
        return error == NULL ? ERROR_NO_MORE_ITEMS : last_error(ERROR_FUNCTION_FAILED, error, NULL);
    *phRecord = new_handle(H_RECORD, record);
    return ERROR_SUCCESS;
}

void *MsiCreateRecord(unsigned int cParams)
{
    return new_handle(H_RECORD, libmsi_record_new(cParams));
}

/* Copies text into a caller's buffer of *pcch characters, as the msi.dll string getters do. */
static unsigned int copy_out(const char *text, char *buffer, int *pcch)
{
    int length = (int)strlen(text);
    int size = *pcch;
    *pcch = length;
    if (buffer == NULL)
        return ERROR_SUCCESS;
    if (size <= length) {
        if (size > 0) {
            memcpy(buffer, text, size - 1);
            buffer[size - 1] = '\0';
        }
        return ERROR_MORE_DATA;
    }
    memcpy(buffer, text, length + 1);
    return ERROR_SUCCESS;
}

unsigned int MsiRecordGetString(void *hRecord, unsigned int iField, char *szValueBuf, int *pcchValueBuf)
{
    LibmsiRecord *record = (LibmsiRecord *)get_handle(hRecord, H_RECORD);
    gchar *value = NULL;
    unsigned int result;
    if (record == NULL)
        return ERROR_INVALID_HANDLE;
    if (iField <= libmsi_record_get_field_count(record) && !libmsi_record_is_null(record, iField))
        value = libmsi_record_get_string(record, iField);
    result = copy_out(value != NULL ? value : "", szValueBuf, pcchValueBuf);
    g_free(value);
    return result;
}

unsigned int MsiRecordSetString(void *hRecord, unsigned int iField, const char *szValue)
{
    LibmsiRecord *record = (LibmsiRecord *)get_handle(hRecord, H_RECORD);
    if (record == NULL)
        return ERROR_INVALID_HANDLE;
    if (!libmsi_record_set_string(record, iField, szValue))
        return ERROR_INVALID_PARAMETER;
    return ERROR_SUCCESS;
}

unsigned int MsiDatabaseCommit(void *hDatabase)
{
    GError *error = NULL;
    LibmsiDatabase *db = (LibmsiDatabase *)get_handle(hDatabase, H_DATABASE);
    if (db == NULL)
        return last_error(ERROR_INVALID_HANDLE, NULL, NULL);
    if (!libmsi_database_commit(db, &error))
        return last_error(ERROR_FUNCTION_FAILED, error, NULL);
    /* committed: the file now holds what is to stay */
    g_free(handles[(size_t)hDatabase - 1].original);
    handles[(size_t)hDatabase - 1].original = NULL;
    return last_error(ERROR_SUCCESS, NULL, NULL);
}

unsigned int MsiDatabaseMerge(void *hDatabase, void *hDatabaseMerge, const char *szTableName)
{
    GError *error = NULL;
    LibmsiDatabase *db = (LibmsiDatabase *)get_handle(hDatabase, H_DATABASE);
    LibmsiDatabase *merge = (LibmsiDatabase *)get_handle(hDatabaseMerge, H_DATABASE);
    if (db == NULL || merge == NULL)
        return last_error(ERROR_INVALID_HANDLE, NULL, NULL);
    /* tables of the same name with other columns fail as msi.dll fails them */
    if (!libmsi_database_merge(db, merge, szTableName, &error))
        return last_error(error != NULL && error->code == LIBMSI_RESULT_DATATYPE_MISMATCH ? ERROR_DATATYPE_MISMATCH : ERROR_FUNCTION_FAILED, error, NULL);
    return last_error(ERROR_SUCCESS, NULL, NULL);
}

/* The record of the last failure, handed over once; a zero handle when there was none. */
void *MsiGetLastErrorRecord(void)
{
    void *h;
    if (lastError == NULL)
        return NULL;
    h = new_handle(H_RECORD, lastError);
    lastError = NULL;
    return h;
}

/* Formats a record with no template as "1: <field 1> 2: <field 2> ...". */
unsigned int MsiFormatRecord(void *hInstall, void *hRecord, char *szResultBuf, int *pcchResultBuf)
{
    LibmsiRecord *record = (LibmsiRecord *)get_handle(hRecord, H_RECORD);
    GString *text;
    guint i, count;
    unsigned int result;
    if (record == NULL)
        return ERROR_INVALID_HANDLE;
    text = g_string_new("");
    count = libmsi_record_get_field_count(record);
    for (i = 1; i <= count; i++) {
        gchar *value = libmsi_record_is_null(record, i) ? NULL : libmsi_record_get_string(record, i);
        g_string_append_printf(text, "%u: %s ", i, value != NULL ? value : "");
        g_free(value);
    }
    result = copy_out(text->str, szResultBuf, pcchResultBuf);
    g_string_free(text, TRUE);
    return result;
}
