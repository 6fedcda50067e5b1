/*
 * Order sale state; its only value, Accounted, is 0 and so is the default.
 */
namespace IposCoreXPO.HQR
{
    public enum OrderSaleState
    {
        Accounted
    }
}
