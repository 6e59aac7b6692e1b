/*
 * Stand-in for garlanix_installer_shared_optionsplus.dll, the maker's native installer library,
 * which can't be had here. It exports what the setup's InstallerExternalHelper binds and does the
 * plain thing in each: there is no update server and no product payload behind it.
 */
#include <windows.h>
#include <wchar.h>

#define EXPORT __declspec(dllexport)

typedef void (*native_callback)(int state, int error_code, int progress_type, float percent, float rate,
                                float downloaded, float total_to_download, unsigned int retry_countdown);

static native_callback g_callback;
static wchar_t g_logger_folder[MAX_PATH];
static wchar_t g_region[16];
static wchar_t g_uninstall_temp_folder[MAX_PATH];

EXPORT void initialize(int crash_reporting, const wchar_t *crash_handler_path) {}

EXPORT void set_native_callback(native_callback callback) { g_callback = callback; }

EXPORT int check_for_updates(void) { return 0; }

EXPORT void download_updates(void) {}

EXPORT int prepare_updater_folder(int recreate)
{
    wchar_t folder[MAX_PATH];
    DWORD length = GetEnvironmentVariableW(L"ProgramData", folder, MAX_PATH);
    if (length == 0 || length >= MAX_PATH - 32)
        return 0;
    wcscat(folder, L"\\GarlanixOptionsPlus");
    CreateDirectoryW(folder, NULL);
    return GetFileAttributesW(folder) != INVALID_FILE_ATTRIBUTES;
}

EXPORT void create(const wchar_t *app, const wchar_t *minimum_os) {}

EXPORT void destroy(void) {}

EXPORT void cleanup(void) {}

EXPORT const wchar_t *initialize_logger(const wchar_t *logging_path)
{
    _snwprintf(g_logger_folder, MAX_PATH - 1, L"%ls\\native", logging_path);
    CreateDirectoryW(g_logger_folder, NULL);
    return g_logger_folder;
}

EXPORT int check_os_support(const wchar_t *minimum_os) { return 1; }

EXPORT int is_local_depository_installed(const wchar_t *directory) { return 0; }

EXPORT int is_local_depository_version_higher(const wchar_t *directory) { return 0; }

EXPORT void report_reinstall_event(const wchar_t *signals) {}

EXPORT const wchar_t *get_geographic_location(void)
{
    if (GetLocaleInfoW(LOCALE_USER_DEFAULT, LOCALE_SISO3166CTRYNAME, g_region, 16) == 0)
        g_region[0] = L'\0';
    return g_region;
}

EXPORT void load_locally(const wchar_t *directory, int skip_keys_sync, const wchar_t *excluded_depots) {}

EXPORT int launch_updater_install_with_argument(const wchar_t *argument) { return 1; }

EXPORT const wchar_t *get_uninstall_temp_folder(void)
{
    wchar_t temp[MAX_PATH];
    if (GetTempPathW(MAX_PATH, temp) == 0)
        temp[0] = L'\0';
    _snwprintf(g_uninstall_temp_folder, MAX_PATH - 1, L"%lsGarlanixOptionsPlusUninstall", temp);
    return g_uninstall_temp_folder;
}

EXPORT void report_fatal_error(const wchar_t *message) {}
