using SWModules;

namespace CPF
{
    /// <summary>
    /// The start: runs the start task, then waits until the mission has terminated.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            SoftwareInit.init();
            StateMachine.WaitForMissionEnd();
        }
    }
}
