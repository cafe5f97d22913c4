namespace TELVEVIO.CFPlus.CommonLibrary
{
    public static class Consts
    {
        public static class FwKit
        {
            /// <summary>
            /// Identity check on vendor (0x1), product type (0x2) and product code (0x4).
            /// </summary>
            public const ushort ProductValidateMask = 0x0007;
        }
    }
}
