// Stand-in for ZenStates.Core's driver status, which NuGet does not serve; see Cpu.cs.
namespace ZenStates.Core.Drivers
{
    public static class IODriver
    {
        public enum LibStatus
        {
            OK,
            INITIALIZE_ERROR
        }
    }
}
