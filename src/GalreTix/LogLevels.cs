namespace GalreTix
{
    // Other names under which the files give Log.PrintText its level: 2 for the everyday lines, 4 for the data dumps.
    static class LogLevel
    {
        internal const int Error = Global.NORMAL_LEVEL;
        internal const int ERROR = Global.NORMAL_LEVEL;
        internal const int INFO = Global.NORMAL_LEVEL;
        internal const int Data = Global.DEBUG_LEVEL;
        internal const int TRACE = Global.DEBUG_LEVEL;
    }

    static class Logger
    {
        internal const int LOG_LEVEL_DEBUG = Global.NORMAL_LEVEL;
        internal const int LOG_LEVEL_MAX = Global.DEBUG_LEVEL;
    }

    static class PrintStatements
    {
        internal const int Level2 = Global.NORMAL_LEVEL;
        internal const int Level4 = Global.DEBUG_LEVEL;
    }
}
