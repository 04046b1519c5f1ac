namespace AA.Common.Extension
{
    public static class DecimalExtensions
    {
        /// <summary>
        /// The value as a percentage of the total; zero when the total is zero.
        /// </summary>
        public static decimal AsPercentageOf(this decimal value, decimal total)
        {
            return total == decimal.Zero ? decimal.Zero : value / total * 100;
        }
    }
}
