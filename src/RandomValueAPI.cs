using System;


namespace RandomValuablePrice
{
    public static class RandomValueAPI
    {
        /// <summary>Triggered when an item's price is randomized. Fires on BOTH host and clients (the relay invokes it after applying the new price).</summary>
        public static event Action<ValuableObject, float, float> OnItemRandomized;

        internal static void TriggerItemRandomized(ValuableObject vo, float oldPrice, float newPrice)
        {
            OnItemRandomized?.Invoke(vo, oldPrice, newPrice);
        }
    }
}
