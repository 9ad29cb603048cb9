namespace DraroTec.Modules.Helper.CIM
{
    public static class Constants
    {
        /// <summary>
        /// Names of the two UInt64 properties of a PS_Guid instance.
        /// </summary>
        public const string LEAST_SIGNIFICANT_BITS = "LeastSignificantBits";
        public const string MOST_SIGNIFICANT_BITS = "MostSignificantBits";
    }
}
