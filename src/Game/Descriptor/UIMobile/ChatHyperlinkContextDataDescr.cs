/*
 * Holds chat hyperlink message data: tagged groups of conditional message lists, plus fixed string
 * arrays for combat, empty space and battle cases. LoadConditionFunctions runs once the data is
 * loaded. It resolves each group entry's Condition string through the ExpressionManager singleton
 * into the Expression delegate, and clears the string when the lookup succeeds. Because the groups
 * and entries are structs, the method works on copies and must store each one back into its array.
 */
using Lib.Engine.Descriptor;
using Lib.Engine.GameData;
using Lib.Core;
using Lib.Core.Utils;

namespace Game.Descriptor.UIMobile
{
	public class ChatHyperlinkContextDataDescr : Descr
	{
		/// <summary>
		/// One entry of a message group: Condition is the expression key, and Expression is the
		/// resolved delegate. Expression is kept out of JSON and is only filled by
		/// LoadConditionFunctions.
		/// </summary>
		public struct MessageCondition
		{
			public string Condition;
			public string[] Messages;
			[Newtonsoft.Json.JsonIgnore]
			public System.Func<IContext, bool> Expression;
		}

		public struct MessageGroup
		{
			public string Tag;
			public MessageCondition[] Data;
		}

	    public string[] BaseObjectMessages;

	    public CombatGroup CombatMessages;
	    public EmptySpaceDesc EmptySpace;
	    public BattleModes BattleMessages;

		public MessageGroup[] Messages;

		public struct CombatMessageStrings
	    {
	        public string[] VersusVega;
	        public string[] VersusPlayer;
	    }

	    public struct CombatGroup
	    {
	        public CombatMessageStrings Spectating;
	        public CombatMessageStrings Participating;
	    }

	    public struct EmptySpaceDesc
	    {
	        public string[] Sector;
	        public string[] Planet;
	    }

	    public class BattleVariations : TaldevexObject
	    {
	        public string[] EnemyVsEnemy;
	        public string[] PlayerVsEnemy;
	        public string[] EnemyVsPlayer;
	        public string[] EnemyVsVega;
	        public string[] VegaVsEnemy;
	        public string[] VegaVsPlayer;
	        public string[] PlayerVsVega;
	    }

	    public struct BattleModes
	    {
	        public string[] InsectorAdditions;
	        public BattleVariations FvB;
	        public BattleVariations FvF;
	    }

        /// <summary>
        /// Used when XML and JSON are in their final forms and ready to recieve any
        /// runtime/authored code.
        /// </summary>
        public void LoadConditionFunctions()
        {
            // Messages and every group's Data array must be non-null here, or the loop throws.
            for (int i = 0; i < Messages.Length; ++i)
            {
                var messageGroup = Messages[i];
                for (int x = 0; x < messageGroup.Data.Length; ++x)
                {
                    var messageCondition = messageGroup.Data[x];
                    // Entries with a null Condition get no Expression; entries already resolved by
                    // an earlier call also have a null Condition, so they are skipped and keep
                    // their delegate.
                    if (messageCondition.Condition != null)
                    {
                        messageCondition.Expression =
                            Lib.Core.Utils.Singleton<ExpressionManager>.Inst.Lookup(messageCondition.Condition);
                        if (messageCondition.Expression != null)
                        {
                            // Clearing the key marks a successful lookup, so an entry that still
                            // has a Condition after loading is one the ExpressionManager could not
                            // resolve.
                            messageCondition.Condition = null;
                        }
                        // messageCondition is a copy of the struct, so the new Expression and
                        // Condition are lost unless written back into the Data array.
                        messageGroup.Data[x] = messageCondition;
                    }
                }
                Messages[i] = messageGroup;
            }
        }
	}
}
