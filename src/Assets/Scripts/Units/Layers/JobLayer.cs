namespace Phalanx.Units
{
    /// <summary>Name of the job + the movement pool it is based on.</summary>
    public class JobLayer : IStateLayer
    {
        public string JobName { get; private set; } = "Undefined";
        public int MoveRange { get; private set; } = 4;

        public void SetJob(string jobName, int moveRange = 4)
        {
            JobName = jobName;
            MoveRange = moveRange;
        }

        // ExecuteMovementStep flow — write the job's pool as the movement budget.
        public void Process(object context)
        {
            if (context is MovementContext mv) mv.MoveRange = MoveRange;
        }
    }
}
