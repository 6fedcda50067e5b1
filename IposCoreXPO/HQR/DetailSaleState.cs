/*
 * Order line sale state; its only value, Invoiced, is 0 and so is the default.
 */
namespace IposCoreXPO.HQR
{
    public enum DetailSaleState
    {
        Invoiced
    }
}
