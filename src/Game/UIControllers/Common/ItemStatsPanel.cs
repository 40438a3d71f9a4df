/*
 * Details panel that stores the given context path and builds its stats list from that same
 * context.
 */
using Game.UIControllers.TBar.Components;

namespace Game.UIControllers.Common
{
    public class ItemStatsPanel : DetailsPanel
    {
        public StatsList mStats;

        public override void SetContext(string context)
        {
            mContextPath.Path = context;
            mStats.InitStatsList(context);
        }
    }
}
