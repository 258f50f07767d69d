using Phalanx.Party;

namespace Phalanx.UI
{
    /// <summary>
    /// Conquered-level tracking for the run map. The progress facts live in Phalanx.Party.RunState;
    /// this static is a thin forwarder.
    /// </summary>
    public static class MapProgress
    {
        /// <summary>
        /// Every member forwards to RunState and keeps no state here, so clearing, dialogue flags
        /// and reset behave exactly as RunState defines them.
        /// </summary>
        public static bool IsCleared(string levelId) => RunState.IsCleared(levelId);
        public static void MarkCleared(string levelId) => RunState.MarkCleared(levelId);

        public static bool IsDialogueFired(string id) => RunState.IsDialogueFired(id);
        public static void MarkDialogueFired(string id) => RunState.MarkDialogueFired(id);

        public static string CurrentNode => RunState.CurrentNodeId;
        public static string CurrentNodeName => RunState.CurrentNodeName;

        /// <summary>
        /// nodeName is optional and is passed on as null when omitted.
        /// </summary>
        public static void SetCurrentNode(string nodeId, string nodeName = null) => RunState.SetCurrentNode(nodeId, nodeName);

        /// <summary>New Game reset — level captures, dialogue flags and current node.</summary>
        public static void ResetRun() => RunState.Reset();
    }
}
