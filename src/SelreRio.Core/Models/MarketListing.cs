using System;

namespace SelreRio.Core.Models;

/// <summary>
/// Represents a peer-to-peer caps trading listing on the Nostr decentralized Wasteland Market.
/// </summary>
public record MarketListing
{
    /// <summary>
    /// Unique identifier for this listing (e.g. Nostr event ID).
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Item name (e.g. "Bloodied", "Anti-Armor", "Charisma", "Stimpak", "Fusion Cell").
    /// </summary>
    public string ItemName { get; init; } = string.Empty;

    /// <summary>
    /// Category of the item (e.g. "Weapon Mods", "Legendary Effects", "SPECIAL Books", "Chems", "Consumables").
    /// </summary>
    public string Category { get; init; } = string.Empty;

    /// <summary>
    /// Number of caps (primary currency).
    /// </summary>
    public int PriceCaps { get; init; }

    /// <summary>
    /// Secondary price type (e.g. "caps", "atoms", "fluxes").
    /// </summary>
    public string PriceType { get; init; } = "caps";

    /// <summary>
    /// Platform of the player (PC, Xbox, PlayStation).
    /// </summary>
    public string Platform { get; init; } = "PC";

    /// <summary>
    /// Server type (public, private).
    /// </summary>
    public string ServerType { get; init; } = "public";

    /// <summary>
    /// Seller's Nostr public key (hex).
    /// </summary>
    public string SellerPubkey { get; init; } = string.Empty;

    /// <summary>
    /// Seller's player character display name.
    /// </summary>
    public string SellerName { get; init; } = string.Empty;

    /// <summary>
    /// Listing expiration date.
    /// </summary>
    public DateTime ExpiresAt { get; init; } = DateTime.UtcNow.AddHours(24);

    /// <summary>
    /// Additional note or comments from the seller.
    /// </summary>
    public string? Note { get; init; }
}
