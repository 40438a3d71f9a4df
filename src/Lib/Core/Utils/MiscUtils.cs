using System.Collections.Generic;    // Dictionary<,>
using System.ComponentModel;         // TypeConverter, TypeDescriptor
using System;                        // Data types

namespace Lib.Core.Utils {
	/// <summary>
	/// Miscellaneous helper functions.
	/// </summary>
	public static class MiscUtils {

		/// <summary>
		/// Note: This does the equivalent of Enum.TryParse, but Enum.TryParse is new to C# in .NET 4.0.
		/// This will try to convert the passed in string to its corresponding name-value in enumtype T. For example,
		/// EnumTryParse<SomeEnum>("blah", out outVal) will return true if blah is a name-value in SomeEnum. If it is defined,
		/// outVal will be equal to the enum value.
		/// T should be an enum, otherwise it will throw an exception.
		/// </summary>
		/// <typeparam name='T'>
		/// An Enum to retrieve the definition name for.
		/// </typeparam>
		/// <param name='valueToParse'>
		/// String to attempt to find as a value name in Enumtype T.
		/// </param>
		/// <param name='returnValue'>
		/// If it can be parsed, this will contain the return value.
		/// </param>
		public static bool EnumTryParse<T>(string valueToParse, out T returnValue) {

            // Enum.IsDefined with a string matches declared names exactly and case-sensitively, so
            // numeric strings and comma-joined flag names give false. It throws if T is not an
            // enum or valueToParse is null. On false, returnValue is default(T), which may not be
            // a defined member.
            if (Enum.IsDefined(typeof(T), valueToParse)) {
                // Value found inside enum type, so parse it into the returnValue from the conversion
                TypeConverter enumConverter = TypeDescriptor.GetConverter(typeof(T));
                returnValue = (T)enumConverter.ConvertFromString(valueToParse);
                return true;
            }

            // Value not found inside enum type, so return a default and false
            returnValue = default(T);            
            return false;
		}
	}
}
