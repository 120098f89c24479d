/*
 * Flat, JsonUtility-serializable copy of the shared settings and level seed, published as
 * room-property JSON; blacklist and whitelist hold comma-joined keywords.
 */
using System;

namespace RandomValuablePrice
{
    [Serializable]
    public class RandomValueConfigSnapshot
    {
        public float minMultiplier;
        public float maxMultiplier;
        public bool enableBlacklist;
        public bool enableWhitelist;
        public bool excludeHigh;
        public bool cashBag;
        public string blacklist;
        public string whitelist;
        public float highThreshold;
        public int levelSeed;
        public long revision;
    }
}
