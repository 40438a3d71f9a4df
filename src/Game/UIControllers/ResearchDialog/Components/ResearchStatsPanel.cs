/*
 * Fills a details panel for one research entry: the stats list reads the entry's researchItem
 * context, and the cb and cur values decide which of three indicators is shown. When neither value
 * is 1, the prerequisite list is shown if the entry has a type and a non-empty dependsOn. A cb of
 * 1 shows the ready marker; otherwise a cur of 1 shows the researched marker.
 */
using Game.UIControllers.TBar.Components;
using Game.UIControllers.Common;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using System.Text;

namespace Game.UIControllers.ResearchDialog.Components
{
    public class ResearchStatsPanel : DetailsPanel
    {
        public StatsList mStats;
        public UnityEngine.GameObject mPreReqs;
        public UnityEngine.GameObject mResearched;
        public UnityEngine.GameObject mReady;
        public UILabel mPreReqsList;

        public override void SetContext( string context )
        {
            mContextPath.Path = context;

            mStats.InitStatsList( context + ".researchItem");

            // If the context is missing, the indicators keep whatever state they already had.
            Context ctx = Context.Root.Get(context);
	        if (ctx != null)
	        {
		        int level;
                int cur = 0;
                ctx.TryGetValue("cb", out level);
                ctx.TryGetValue("cur", out cur); // to see if the module is idle

                if (level != 1 && cur != 1)
		        {
			        mResearched.SetActive( false );
			        mReady.SetActive( false );

                    // prerequisite(s)
                    string dependsOn;
                    string researchType;
                    if (ctx.TryGetValue("dependsOn", out dependsOn) && 
                        ctx.TryGetValue("type", out researchType) &&
                        !string.IsNullOrEmpty(dependsOn))
                    {
                        DisplayPreRequs(researchType, dependsOn); 
                        mPreReqs.SetActive(true);
                    }
                    else
                    {
                        mPreReqs.SetActive(false);
                    }
		        }
		        else
		        {
			        mPreReqs.SetActive( false );
                    // When both values are 1, cb is tested first, so the ready marker is shown.
                    if (level == 1)
			        {
				        mResearched.SetActive( false );
				        mReady.SetActive( true );
			        }
			        else if( cur == 1 )
			        {
				        mResearched.SetActive( true );
				        mReady.SetActive( false );
			        }
		        }
	        }
        }

        /// <summary>
        /// Builds one line per prerequisite from the comma-separated dependsOn list. It skips the
        /// entry objects.BLU_&lt;type&gt; and any path that has no context.
        /// </summary>
        private void DisplayPreRequs(string typename, string pReques)
        {
            StringBuilder sb = StringUtil.EmptyStringBuilder;
            string objString = sb.Append("objects.BLU_").Append(typename).ToString();
            // Clearing the builder lets it be reused for the list once the skip path has been
            // built.
            sb.Length = 0;

            string[] arr = pReques.Split(',');
            for (int i = 0; i < arr.Length; ++i)
            {
                if (arr[i] == objString)
                {
                    continue;
                }

                Context ctx = Context.Root.Get(arr[i]);
                if (ctx != null)
                {
                    int level = 0;
                    // A missing or zero level on the object falls back to its researchItem child
                    // for the name and level shown.
                    if (!ctx.TryGetValue("level", out level) || level == 0)
                    {
                        // use research item name instead
                        Context research = ctx.Get("researchItem");
                        sb.Append(research.Process("[name] [level:L]"));
                        sb.Append('\n');
                    }
                    else
                    {
                        // otherwise use correct object
                        sb.Append(ctx.Process("[name] [level:L]"));
                        sb.Append('\n');
                    }
                }
            }

            // Each line ends in a newline, and if every entry was skipped the label becomes empty.
            mPreReqsList.text = sb.ToString();
        }
    }
}
