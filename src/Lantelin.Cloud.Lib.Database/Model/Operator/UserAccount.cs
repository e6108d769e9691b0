namespace Lantelin.Cloud.Lib.Database.Model.Operator;

// A customer's account as the pricing reads it; its id is "UserAccounts/{UserId}".
public class UserAccount
{
    public string Id { get; set; }
    public int CustomerId { get; set; }
    public string Currency { get; set; }
}
