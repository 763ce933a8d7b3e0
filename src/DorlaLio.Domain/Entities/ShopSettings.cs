/*
 * The shop's shipping fee, the order amount for free shipping, and the last update time.
 */
namespace DorlaLio.Domain.Entities;

public class ShopSettings
{
    public int Id { get; set; }
    public decimal ShippingFee { get; set; }
    public decimal FreeShippingMinimum { get; set; }
    public DateTime UpdatedAt { get; set; }
}
