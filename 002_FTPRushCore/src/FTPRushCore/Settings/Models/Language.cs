namespace FTPRushCore.Settings
{
    public enum L
    {
        //on menu
        //======================================================================
        //main menu
        MENU_FILE,
        MENU_SITE_MANAGER,
        MENU_NEW_TAB,
        MENU_CLOSE_TAB,
        MENU_CLOSE_OTHER,
        MENU_CLOSE_RIGHT,
        MENU_IMPORT_SITE,
        MENU_EXPORT_SITE,
        MENU_IMPORT_QUEUE,
        MENU_EXPORT_QUEUE,
        MENU_QUIT,

        MENU_OPTION,
        MENU_LANGUAGE,
        MENU_THEME,
        MENU_THEME_DARK,
        MENU_THEME_BLUE,
        MENU_LAYOUT,
        MENU_LAYOUT_1,
        MENU_LAYOUT_2,

        MENU_VIEW,
        MENU_REFRESH,
        MENU_TERMINAL,
        MENU_SHOW_TOOLBAR,
        MENU_SHOW_LOG,
        MENU_SHOW_TRANSFER,

        MENU_EDIT,
        MENU_MARK_UNMARK,
        MENU_UNMARK_ALL,
        MENU_SELECT_MARKED,
        MENU_SELECT_ALL,

        MENU_ACTION,
        MENU_TRANSFER,

        MENU_QUEUE,
        MENU_PROCESS_QUEUE,
        MENU_STOP_QUEUE,

        MENU_SERVER_TO_LOCAL_EXIST_ACTION,
        MENU_LOCAL_TO_SERVER_EXIST_ACTION,
        MENU_SERVER_TO_SERVER_EXIST_ACTION,

        MENU_PRESERVE_TIMESTAMPS,
        MENU_SETTING,
        MENU_ASK,
        MENU_OVER_WRITE,
        MENU_RESUME,
        MENU_RENAME,
        MENU_SKIP,

        MENU_SERVER,
        MENU_CANCEL_CURRENT_ACTION,
        MENU_DISCONNECT,
        MENU_RECONNECT,

        MENU_HELP,
        MENU_DOCUMENT,
        MENU_FORUM,
        MENU_HOME_PAGE,
        MENU_CONTACT,
        MENU_ABOUT,
        MENU_CHECK_UPDATE,

        /// <summary>
        /// context menu
        /// </summary>
        MENU_LOAD_FILE,
        MENU_DOWNLOAD,
        MENU_UPLOAD,
        MENU_DELETE,
        MENU_ADD_TO_QUEUE,
        MENU_CREATE_DIRECTORY,
        MENU_OPEN,
        MENU_SEND_COMMAND,
        MENU_MANUAL_TRANSFER,
        MENU_COPY_URL,
        MENU_COPY_URL_WITHOUT_ACCOUNT,
        MENU_DELETE_ALL,
        MENU_DELETE_SELECTED,
        MENU_RESET_ALL,
        MENU_RESET_SELECTED,
        MENU_COPY,
        MENU_CLEAR,
        MENU_DETAIL_LOG,
        MENU_UNSELECT_ALL,
        MENU_UPLOAD_PHOTO,
        MENU_UPLOAD_FILE,
        MENU_IMPORT_PHOTO,
        MENU_IMPORT_FILE,
        //======================================================================
        //on buttons
        BUTTON_SWITCH_TO_LOCAL,
        BUTTON_SWITCH_TO_SERVER,
        BUTTON_BOOKMARK,
        BUTTON_UP_DIRECTORY,
        BUTTON_REFRESH,
        BUTTON_TRANSFER,
        BUTTON_CONNECT,
        BUTTON_DISCONNECT,
        BUTTON_CANCEL,
        BUTTON_APPLY,
        BUTTON_OK,
        BUTTON_BROWSE,
        BUTTON_ADD,
        BUTTON_DELETE,
        BUTTON_EDIT,
        BUTTON_RENAME,
        BUTTON_MOVE_UP,
        BUTTON_MOVE_DOWN,
        BUTTON_EXPORT,
        BUTTON_IMPORT,
        //======================================================================

        VERSION,
        ACKNOWLEDGEMENT,
        TRANSLATOR,
        STATISTICS,

        //Option
        OPTION,

        CONNECTION,
        CONNECT_TIME_OUT,
        DATA_TIME_OUT,
        NUMBER_OF_RETRY,
        DELAY_FAILED_ATTEMPTS,
        RECONNECT_ON_STARTUP,

        MAX_SIMULTANEOUS_TRANSFERS,

        DEFAULT_TRANSFER_BUFFER,
        MAX_TRANSFER_BUFFER,
        MIN_TRANSFER_BUFFER,

        SERVER_TO_LOCAL_SPEED_LIMIT,
        LOCAL_TO_SERVER_SPEED_LIMIT,
        SERVER_TO_SERVER_SPEED_LIMIT,

        PROXY,
        PROXY_SERVERS,
        NO_PROXY,
        CURRENT_PROXY_SETTING,
        GLOBAL_PROXY_SETTING,
        HTTP,
        SOCKS5,
        PROXY_NAME,
        PROXY_TYPE,
        BYPASS_LOCAL_ADDRESS,

        LOCAL_BOOKMARK,

        FILE_FILTER,

        FILE_EXIST,
        TARGET_IS_SMALLER,
        TARGET_IS_SAME,
        TARGET_IS_LARGER,

        INTERFACE,
        COMMAND_COLOR,
        RESPOND_COLOR,
        ERROR_COLOR,
        STATUS_COLOR,
        BACKGROUND_COLOR,

        DISPLAY_SIZE_BYTE,
        BINARY_PREFIXES,
        DECIMAL_PREFIXES,

        SIZE_FORMAT,

        LOGGING,
        SHOW_TIME_LOG,
        SHOW_COLOUR_LOG,
        LOG_TO_FILE,
        LOG_FILE_NAME,
        LOG_FILE_LIMIT,
        LOG_FILE_SIZE,

        APPLY_SSL_DATA_CHANNEL,
        APPLY_PROXY_DATA_CHANNEL,
        FTP_DATA_TRANSFER_MODE,
        FTP_LIST_COMMAND,
        FTP_DIRECTORY_CHARSET,
        FTP_DIRECTORY_PARSER,

        DIRECT_FXP,
        APPLY_SSL_DIRECT_FXP,

        PUBLIC_KEY_AUTH,
        PRIVATE_KEY_FILE,
        ADD_PRIVATE_FILE,

        //site manager,
        SITE_MANAGER,
        SITE_LIST,
        QUICK_CONNECT,
        FTPRUSH_SITES,
        NEW_SITE,
        NEW_FOLDER,

        GENERAL,
        HOST,
        PORT,
        USERNAME,
        PASSWORD,
        PROTOCOL,

        LOGIN_TYPE,
        ANONYMOUS,
        NORMAL,
        ASK_FOR_PASSWORD,
        INPUT_USERNAME_PASSWORD,
        REMEMBER_PASS_BEFORE_CLOSE,
        REMEMBER_LOGIN_TOKEN,

        ENCRYPTION,
        PLAIN_TEXT,
        IMPLICIT_SSL,
        EXPLICIT_SSL,

        ACCESS_KEY_ID,
        SECRET_ACCESS_KEY,

        NOTES,
        ADVANCE,

        BYPASS_PROXY,
        DEFAULT_LOCAL_PATH,
        DEFAULT_SERVER_PATH,
        BOOKMARK,
        INCLUDE_GLOBAL_FILTER,

        OVERWRITE_GLOBAL_FILEEXIST_RULE,

        //messages
        CONFIRMATION,
        REALLY_DELETE,
        DOWNLOAD,
        UPLOAD,
        LIST_DIRECTORY,
        RETRIEVE_DIRECTORY,
        DIRECTORY_NOT_FOUND,

        DISCONNECT,
        START,
        DEFAULT_ACTION,

        OPEN,
        SHARE,

        CREATE_DIRECTORY,
        SEND_RAW_COMMAND,
        DELETE_FILE,
        DELETE_DIRECTORY,
        RENAME_FILE,
        RENAME_DIRECTORY,
        EMPTY_DIRECTORY,
        EDIT,
        SHOW,

        CONNECT,
        CONNECT_VIA_PROXY,
        SELECT,
        BACK,

        SAVE_TO,
        LOGIN,

        ENTER,
        SERVER,
        TERMINAL,

        TRANSFER,
        SKIP_TRANSFER,

        SERVER_TO_SERVER,
        LOCAL_TO_SERVER,
        SERVER_TO_LOCAL,

        LOG,
        WINDOW,

        OVER_WRITE,
        RESUME,
        RENAME,
        SKIP,
        ASK_ME,

        CANCEL,
        ADD,
        AND,
        SUCCESSFULLY,
        FAILED,
        INFORMATION,

        ACTION_AFTER_QUEUE_COMPLETION,
        NONE,
        CLOSE_FTPRUSH,
        SUSPEND,
        SHUTDOWN,

        FONT,

        FILE,
        FILES,
        FILE_SIZE,
        FILE_NAME,
        DIRECTORY,
        DIRECTORIES,
        DIRECTORY_NAME,
        FILE_AND_DIRECTORY,
        NAME,
        TYPE,
        PROGRESS,
        SPEED,

        SERVER_PATH,
        LOCAL,
        LOCAL_PATH,

        STATUS,


        MASK,
        IS_REGEX_EXPRESSION,
        COLOR,
        SCOPE,

        //statistics
        QUEUED_FILES,
        FAILED_TRANSFERS,
        SUCCESSFUL_TRANSFERS,
        SKIPPED_TRANSFERS,
        TOTAL_FILE,
        TOTAL_SIZE,
        TOTAL_SPEED,
        TOTAL_SITES,
        TOTAL_RUN_TIME,

        ADD_TO_QUEUE,

        LAST_MODIFIED,

        MOVE_TO,
        TRANSFER_TO,

        TARGET_EXISTS,
        CHOOSE_ACTION,
        NEW_NAME,
        ENTER_NEW_NAME,
        ALWAYS_THIS_ACTION,

        SOURCE_FILE,
        TARGET_FILE,

        USER_CHOOSE_SKIP,
        SIZE_EQUAL_SKIP,
        SKIP_BY_FILE_EXIST_RULE,
        SKIP_BY_FILE_FILTER,

        TRANSFER_CANCELED,

        ADD_TO_BOOKMARK,
        EDIT_BOOKMARK,

        ADD_TO_LOCAL_BOOKMARK,
        EDIT_LOCAL_BOOKMARK,

        FIND_NEW_VERSION,
        NO_NEW_VERSION,
        INSTALLED_VERSION,
        LATEST_VERSION,
        CHECK_UPDATE_STARTUP,
        DIR_ACCESS_PERMISSIONS_TITLE,
        DIR_ACCESS_PERMISSIONS_TEXT,

        SELECT_SERVER,
        LOADING,
        RETURN_HOME_DIRECTORY,

        SORT,
        SORT_ORDER,
        SORT_ASCENDING_ORDER,
        SORT_DESCENDING_ORDER,
        SORT_BY,

        DRIVE,
        CONNECTING,
        CONNECTED,
        DRIVE_NAME_ERROR,
        STOP,
        AUTO_START,
        AUTO_RECONNECT,
        RUN_WITH_SYSTEM,
        READ_ONLY,

        MOUNT_AS_NETWORK_DEVICE,
        MOUNT_AS_PHYSICAL_DEVICE,
        NETWORK_PATH,
        VOLUME_LABEL,

        RETRY,

        TRIAL_VERSION,
        LICENSED_TO,

        PURCHASE,
        REGISTER,
        INPUT_REGISTRATION_CODE,
        REGISTER_SUCCESS,
        REGISTER_ERROR,
        LEFT_DAYS,
        DAYS,

        ERROR,
        CAN_NOT_RENAME,
        NAME_ALREADY_EXISTS,
        NOT_CONNECTED,
        TIME_OUT,
        NOT_FOUND,

        NO_DIRECTORY_ADD,
        PLEASE_ADD_DIRECTORY,
        NETWORK_ERROR,
        INVALID_LOCAL_PATH,
        INVALID_SERVER_PATH,
        INVALID_USER_PASS,
        INVALID_ARGUMENT,
        INVALID_INPUT,

        INPUT_NAME,
        INPUT_MASK,
        INPUT_LOCAL_PATH,
        INPUT_SERVER_PATH,
        INPUT_PROXY_HOST,
        INPUT_HOST_ADDRESS,
        INPUT_SITE_NAME,

        FAST_UDP_MODE
    }
}
