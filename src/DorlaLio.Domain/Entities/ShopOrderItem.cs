/*
 * One order line that copies the product name and unit price, with a quantity and a stored line
 * total.
 */
namespace DorlaLio.Domain.Entities;

public class ShopOrderItem
{
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal LineTotal { get; set; }
}
