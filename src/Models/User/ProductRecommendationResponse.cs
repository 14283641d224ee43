namespace SubdomainPlatform.Models.User;

/// <summary>
/// One recommended product, as the chat service returns it: [{"ProductName": "..."}]
/// </summary>
public class ProductRecommendationResponse
{
    public string? ProductName { get; set; }
}
