namespace ixtaNex
{
    // The level names under which the collector service (023) posts to NTrace, on NTrace's scale:
    // 0 always, 1 error, 2 warning, 3 info, 4 debug.
    public static class Level
    {
        public const int top = 0;
        public const int detail = 3;
        public const int debug = 4;
        public const int diagnotic = 4;
    }

    public static class TL
    {
        public const int ERROR = 1;
        public const int WARN = 2;
        public const int DEBUG = 4;
    }

    public enum traceKinds
    {
        Errors = 1,
        Warnings = 2,
        Debug = 4,
        Verbose4 = 4
    }

    public enum Trace
    {
        error = 1,
        info = 3,
        detail = 4
    }
}
