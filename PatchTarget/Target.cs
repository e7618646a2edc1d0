namespace PatchTarget
{
    public class Target
    {
        // These defs are used for all target enums. If you add a new one, add it to the
        // end of the list to avoid problems
        public enum EPatchTarget
        {
            /// <summary>
            /// Members carry explicit values, so reordering or inserting changes stored or compared
            /// numbers; eInvalidTarget marks the end.
            /// </summary>
            eDevStage = 0,
            eMainStage = 1,
            eLiveStage = 2,
            eLive = 3,
            eTestStage = 4,

            eInvalidTarget = 5
        }

        // The next two const definitions MUST BE IN SYNC!!!! This is to make the compiler
        // enforce EPatchTarget enum type. There was an issue with hard coded server target
        // creeping in and bit the Live upload really hard.
        private const string k_target = @"http://patcher.example/patch/Production/";
        /// <summary>
        /// Only this constant, not the URL string, is checked against EPatchTarget by the compiler,
        /// so changing k_target alone leaves getTargetEnum reporting eLive.
        /// </summary>
        private const EPatchTarget k_targetEnum = EPatchTarget.eLive;

        /// <summary>
        /// Always returns the one fixed address.
        /// </summary>
        public static string getTarget()
        {
            return k_target;
        }

        public static EPatchTarget getTargetEnum()
        {
            return k_targetEnum;
        }
    }
}
