/*
 * Converts a packed 0xRRGGBB colour, given as a uint or a hex string, into a Vector3 whose
 * channels run from 0 to 1. Null or empty strings give zero silently, and unparsable strings give
 * zero with a warning.
 */
using Lib.Core.Logging;
using System;
using System.Globalization;
using UnityEngine;

namespace Lib.Core.Utils
{
	public static class ColorUtils
	{
        private static Logger log = Log.GetLoggerForClass(typeof(ColorUtils));
        
        public static Vector3 ColourUintToVec3Color( uint color ) {
            // Example: 0xFF8040 gives (1, 0.502, 0.251). Red is not masked, so bits above 0xFFFFFF
            // push x above 1.
            return new Vector3(   (float)( ( color >> 16 ) ) / 255.0f ,
								  (float)( ( color >> 8 ) & 0xff ) / 255.0f ,
						          (float)( color & 0xff ) / 255.0f );
        }
        public static Vector3 HexToVec3( string hex )
        {
			// clean up if starting with '0x' or something else weird
			if ( hex == null || hex.Length == 0 ) 
				return Vector3.zero;
			// NumberStyles.HexNumber does not accept a "0x" prefix, so it is stripped first, in
			// either letter case.
			if ( hex.StartsWith( "0x", StringComparison.CurrentCultureIgnoreCase ) ) {
				hex = hex.Substring( 2 );
			}
			
        	uint hexUint;
			bool errored = !uint.TryParse( hex, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out hexUint );
			if ( errored ) {
				log.Warn( "Failed to parse hex string: ", hex );
				return Vector3.zero;
			}
            
            return ColourUintToVec3Color( hexUint );
        }
    }
}
