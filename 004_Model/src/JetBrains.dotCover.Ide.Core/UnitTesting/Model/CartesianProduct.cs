using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;


namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
    public class CartesianProduct
    {
        /// <summary>
        /// Returns every combination that takes one item from each list, with the first list
        /// varying fastest. For [[a,b],[x,y,z]] it gives 2*3=6 results:
        /// (a,x),(b,x),(a,y),(b,y),(a,z),(b,z). An empty outer list or any empty inner list gives
        /// no results.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Compute<T>(IList<IList<T>> input)
        {
            if (input.IsEmpty())
            {
                return Enumerable.Empty<IEnumerable<T>>();
            }

            // The current item index in each input list.
            var itemIndices = Enumerable.Repeat(0, input.Count).ToArray();

            // How many distinct lists will be generated
            var outputLength = input.Aggregate(1, (i, list) => i * list.Count);

            // To collect results.
            var result = new IList<T>[outputLength];

            for (var index = 0; index < outputLength; index++)
            {
                result[index] = itemIndices.Select((itemIndex, listIndex) => input[listIndex][itemIndex]).AsArray();

                // Advances the item indices like the digits of a counter.
                var carry = 1;
                for (int offset = 0; offset < itemIndices.Length && carry > 0; offset++)
                {
                    // this is basically the remainder and quotient of dividing the
                    // index by the count of the input list.
                    var arraySize = input[offset].Count;
                    itemIndices[offset] += carry;
                    // The divisor is never zero here, because an empty inner list makes
                    // outputLength zero and the loop body never runs.
                    carry = itemIndices[offset]/arraySize;
                    itemIndices[offset] %= arraySize;
                }
            }
            return result;
        }
    }
}
