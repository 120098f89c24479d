/*
 * Holds the price cache as a list of view ID and price pairs, because JsonUtility cannot serialize
 * dictionaries.
 */
using System;
using System.Collections.Generic;

namespace RandomValuablePrice
{
    [Serializable]
    public class PriceSyncData
    {
        public List<PriceEntry> prices = new List<PriceEntry>();
    }

    [Serializable]
    public class PriceEntry
    {
        public int viewId;
        public float price;
    }
}
