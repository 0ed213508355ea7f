namespace LORROTEC.FendeTia.Ai
{
    /// <summary>
    /// One shared object, created on the first read of Instance.
    /// </summary>
    public class AiSettings
    {
        /// <summary>
        /// Private so every caller goes through Instance; both debug displays start on, while
        /// DumbPathCriteria stays 0 until set.
        /// </summary>
        private AiSettings()
        {
            DrawPerception = true;
            ShowDebugInfo = true;
        }

        //Stores unique instance
        private static AiSettings _instance;
        //Provides access to unique instance
        public static AiSettings Instance 
            => _instance ?? (_instance = new AiSettings());  

        //Disorder for dumb steps (metres)
        public float DumbPathCriteria {set; get;}

        //In group for the ai
        public IgUnit.Side AiTeam { set; get; }            

        //Difficulty of the mission
        public IgMissionDifficulty Difficulty {set; get;}

        //Used to auto draw perception
        public bool DrawPerception {set; get;}

        //Used to auto draw path
        public bool ShowDebugInfo {set; get;}

        //Check if it`s Ai turn
        public bool IsAiTurn => IgSingletonMonoBehaviour<IgCombat>.isInstantiated && IgSingletonMonoBehaviour<IgCombat>.instance.side == AiTeam;
    }
}
