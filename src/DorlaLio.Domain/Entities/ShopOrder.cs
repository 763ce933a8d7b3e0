/*
 * A shop order with the customer's name, phone and address, money totals, payment method, status
 * text and its line items.
 */
namespace DorlaLio.Domain.Entities;

public class ShopOrder
{
    public Guid Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? Notes { get; set; }
    public decimal Subtotal { get; set; }
    public decimal ShippingFee { get; set; }
    /// <summary>
    /// Total is stored as its own value; nothing in this type ties it to Subtotal plus ShippingFee.
    /// </summary>
    public decimal Total { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public ICollection<ShopOrderItem> Items { get; set; } = new List<ShopOrderItem>();
}
