/*
 * PreloadList returns a fresh, empty list on each call, so there is nothing to preload and callers
 * may change the result freely.
 */
using System.Collections.Generic;

namespace Game
{
        public class PreloaderList
        {
                public PreloaderList()
                {
                }

                public static List<string> PreloadList()
                {
                        List<string> list = new List<string>();
                        return list;
                }
        }
}
