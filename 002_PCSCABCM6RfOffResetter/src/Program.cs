/*
 * Runs Main.Run on a single-threaded apartment main thread.
 */
namespace PCSC_ABCM6_RfOff_Resetter
{
    static class Program
    {
        [System.STAThread]
        static void Main()
        {
            PCSC_ABCM6_RfOff_Resetter.Main.Run();
        }
    }
}
