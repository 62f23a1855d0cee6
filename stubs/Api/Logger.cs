// Stand-in for the machine communication library's logging switch (LEAL.Support.LEAL_Logger).
namespace LEAL.Support
{
    public static class LEAL_Logger
    {
        public static bool LoggingEnabled { get; set; }
    }
}
