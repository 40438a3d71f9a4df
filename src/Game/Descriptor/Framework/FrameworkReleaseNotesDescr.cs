/*
 * Plain data for release notes with per-language localised variants, plus a lookup that picks the
 * variant for a language.
 */
using Lib.Core;
using Lib.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Game.Descriptor.Framework
{
	public class FrameworkReleaseNotes: TaldevexObject
	{
	    public int noteId;
		public string popupTitle;
		public string popupDate;
		public string youtubeCode;
		public string imageLink;
		public string body;
		public FrameworkLocalisationObject[] localisation;

	    public FrameworkReleaseNotes()
	    {
	    }
	}

	public class FrameworkLocalisationObject
	{
	    public string lang;
		public string popupTitle;
		public string youtubeCode;
		public string imageLink;
		public string body;
	}

    public class FrameworkReleaseNotesDescr : TaldevexObject
	{
        public int error;
		public FrameworkReleaseNotes releaseNotes;
        public FrameworkReleaseNotesPaging paging;
        
		public FrameworkReleaseNotesDescr()
	    {
	    }

		/// <summary>
		/// releaseNotes must be non-null. The lookup compares lang with exact, case-sensitive
		/// equality and returns the first match, or null when there is no localisation array or no
		/// match.
		/// </summary>
		public FrameworkLocalisationObject GetLocalisedReleaseNotes(string language)
		{
			if (releaseNotes.localisation == null)
			{
				return null;
			}
			
			for (int i = 0; i < releaseNotes.localisation.Length; i++)
			{
				if (releaseNotes.localisation[i].lang == language)
				{
					return releaseNotes.localisation[i];
				}
			}
			
			return null;
		}
	}
}
