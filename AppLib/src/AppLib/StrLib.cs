namespace AppLib
{
    public static class StrLib
    {
        // The intent extra holding the encrypted message token for the message screens.
        public const string SESSION_TOKEN = "MessageToken";

        // Preferences of the note-as-image prompt.
        public const string DYN_INPUT_IMG = "DynInputImg";
        public const string BK_THEME = "BkTheme";
    }
}
