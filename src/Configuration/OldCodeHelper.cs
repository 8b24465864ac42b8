using System;
using System.Collections.Generic;
using System.Collections;
using CyleNia.ServerConnection;
using CyleNia.XML;
using System.Linq;
namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// To make the old code work with everything properly a few minor changes needed to be made.
    /// At the same time these changes make a better/more readable API.
    /// </summary>
    public static class OldCodeHelper
    {
		/// <summary>
        /// To turn a list into an array the way it was done in Java
        /// </summary>
        /// <typeparam name="T">any type</typeparam>
        /// <param name="asIList">The list to be turned into an array</param>
        /// <returns>An array of all of the values in the list.  This will copy the entire list!</returns>
        public static T [ ] ToArray<T> ( this IList<T> asIList ) {
            // The array is sized from Count before copying, so the list must not change size in
            // between.
            var result = new T [ asIList.Count ];
            asIList.CopyTo ( result , 0 );
            return result;
        }
        /// <summary>
        /// To turn a HashSet into an array
        /// </summary>
        /// <typeparam name="T">any type</typeparam>
        /// <param name="asHashSet">The HashSet to be turned into an array</param>
        /// <returns>An array of all of the values in the HashSet.  This will copy the entire list!</returns>
        public static T [ ] ToArray<T> ( this HashSet<T> asHashSet ) {
            // HashSet order is unspecified, so the order of the resulting array is not stable.
            var result = new T [ asHashSet.Count ];
            asHashSet.CopyTo ( result , 0 );
            return result;
        }
        /// <summary>
        /// Short cut to say a set containts a key
        /// </summary>
        /// <typeparam name="T">Any class</typeparam>
        /// <param name="HashSet">The Set you want to search for the key in</param>
        /// <param name="Key">The ordinary object to check if it is in the new typed HashSet.  Returns false if no matching object in the set cna be found.</param>
        /// <returns>True if the HashSet contains the key.  False if it does not</returns>
        public static bool Contains<T> ( this HashSet<T> HashSet , object Key ) where T : class {
            // If Key is not a T, the cast gives null and the set is searched for null, which is
            // true only if null was added to the set.
            return HashSet.Contains ( Key as T );
        }
    }
}
