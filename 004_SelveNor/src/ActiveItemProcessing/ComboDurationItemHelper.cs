/*
 * Builds the sorted list of numeric choices for a ribbon combo and tracks which one is selected. A
 * narrow range is listed in full. A wide one is sampled from the current value, the in-range
 * anchors and doubling steps, until maxItems is reached or nothing new can be added. Both branches
 * add the current value, even one outside the range, so the first selection finds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelveNor.ActiveItemProcessing
{
    class ComboDurationItemHelper
    {
        private int[] allValues;

        public int SelectedIndex { get; private set; }

        public int Count => allValues.Length;

        public int this[int index] => allValues[index];

        public ComboDurationItemHelper(int minValue, int maxValue, int currentValue, int maxItems, params int[] anchorValues)
        {
            HashSet<int> nValues = new HashSet<int>();
            // A range narrower than maxItems is listed whole; e.g. min 1, max 5, current 3 and
            // maxItems 10 give 1,2,3,4,5 with index 2.
            if (maxValue - minValue < maxItems)
            {
                for (int i = minValue; i <= maxValue; i++)
                {
                    nValues.Add(i);
                }
                nValues.Add(currentValue);
            }
            else
            {
                nValues.Add(currentValue);
                for (int j = 0; j < anchorValues.Length; j++)
                {
                    if (nValues.Count >= maxItems)
                    {
                        break;
                    }
                    int v = anchorValues[j];
                    if (v >= minValue && v <= maxValue)
                    {
                        nValues.Add(v);
                    }
                }

                // Each pass doubles the largest value. With min 1, max int.MaxValue, current 7,
                // maxItems 10 and anchors 1, 7, 14, this gives 1,7,14,28,56,112,224,448,896,1792.
                // A largest value of 0 doubles to itself, so the loop stops.
                while (nValues.Count < maxItems)
                {
                    int anchor = nValues.Max() * 2;
                    // Once doubling passes the maximum, the smallest unused value from min upward
                    // is added, one per pass; e.g. max 20 with {1,5,7,14} adds 2,3,4,6,8,9.
                    if (maxValue < anchor)
                    {
                        bool added = false;
                        for (int j = minValue; j <= maxValue; j++)
                        {
                            if (nValues.Add(j))
                            {
                                added = true;
                                break;
                            }
                        }

                        if (!added)
                        {
                            // Impossible to add any new values.
                            break;
                        }
                    }
                    else if (nValues.Add(anchor))
                    {
                        continue;
                    }
                    else
                    {
                        // Impossible to add any new values.
                        break;
                    }
                }
            }

            allValues = nValues.ToArray();
            Array.Sort(allValues);

            SetSelectedIndexByValue(currentValue);
        }

        public void SetSelectedIndexByValue(int value)
        {
            // IndexOf gives -1 for a value not in the list, which falls back to index 0, the
            // smallest value.
            SelectedIndex = Math.Max(0, Array.IndexOf(allValues, value));
        }
    }
}
