using jelly;

namespace PelteTra
{
    //portfolio group for repo;
    //overrided portfolio mode
    internal class PortfolioRepoGroup : PortfolioGroup
    {
        /// <summary>
        /// Adds no state; all arguments pass unchanged to PortfolioGroup.
        /// </summary>
        public unsafe PortfolioRepoGroup(Connection connection, JellyQueuedInstance* jellyInstance, Connection.eFlags flags)
            : base(connection, jellyInstance, flags)
        { 
        }

        //for EVNORIAJelly
        //check for type
        public override ePortfolioMode portfolioMode()
        {
            // Fixed result, whatever connection or flags the instance was built with.
            return ePortfolioMode.MODE_REPO;
        }
    }
}
