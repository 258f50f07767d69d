namespace Phalanx.Core
{
    /// <summary>
    /// Global dialogue flag: Open while a dialogue is showing, Close when it ends.
    /// </summary>
    public static class DialogueGate
    {
        public static bool IsOpen { get; private set; }

        public static void Open()
        {
            IsOpen = true;
        }

        public static void Close()
        {
            IsOpen = false;
        }

        /// <summary>New battle — the gate starts closed.</summary>
        public static void Reset()
        {
            IsOpen = false;
        }
    }
}
