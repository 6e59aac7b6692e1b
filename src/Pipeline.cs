namespace logioptionsplus_setup
{
    // The values that the native installer library passes to its callback.
    public static class Pipeline
    {
        public enum ProgressType
        {
            DOWNLOAD = 0,
            UNCOMPRESS = 1
        }

        public enum States
        {
            STATE_DOWNLOAD_AVAILABLE = 0,
            STATE_INSTALL_AVAILABLE = 1,
            STATE_PARTIALLY_INSTALLED = 2,
            STATE_INSTALL_READY = 3,
            STATE_NO_UPDATES = 4,
            STATE_DOWNLOAD_AND_INSTALL_ERROR = 5,
            STATE_OS_UNSUPPORTED = 6
        }
    }
}
