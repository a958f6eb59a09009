using BelvoVex.Models;

namespace BelvoVex.Utils.Fnet;

/// <summary>Everything an FNET folder becomes, built by <see cref="FnetMapper"/> before anything is written.</summary>
public sealed class FnetImportPlan
{
    public List<MemberGroup> memberGroups { get; } = new();
    public List<SeatGroup> seatGroups { get; } = new();
    public List<ClientLocal> seats { get; } = new();
    public List<ClientAccount> members { get; } = new();
    public List<Account> staff { get; } = new();
    public List<ProductUnit> productUnits { get; } = new();
    public List<ProductCategory> productCategories { get; } = new();
    public List<Product> products { get; } = new();
    public List<Combo> combos { get; } = new();
    public List<ComboTicket> comboTickets { get; } = new();
    public List<Ledger> ledgers { get; } = new();
    public List<ProductOrder> productOrders { get; } = new();
    public List<ClientLog> clientLogs { get; } = new();
    /// <summary>Product images to copy: (product _id, revision, source file).</summary>
    public List<(string productId, long revision, string path)> images { get; } = new();
    /// <summary>The store's charge units, or null to keep the current ones.</summary>
    public List<long>? chargeUnits { get; set; }
    /// <summary>The store's minimum charge, or null to keep the current one.</summary>
    public long? minimumCharge { get; set; }
    /// <summary>Things the user should know (collisions, skipped rows), in English for the log.</summary>
    public List<string> warnings { get; } = new();
    public FnetImportStats stats { get; } = new();
}

/// <summary>The counts the confirmation and the audit record show.</summary>
public sealed class FnetImportStats
{
    public int seatGroups;
    public int seats;
    public int members;
    public int deletedMembers;
    public int staff;
    public int plainUserNames;
    public int noPasswordMembers;
    public int walletDriftMembers;
    public long walletDriftTotal;
    public int skippedWalkIn;
    public int skippedAdmin;
    public int skippedComboCards;
    public int skippedDeletedStaff;
    public int products;
    public int productCategories;
    public int productUnits;
    public int combos;
    public int comboProducts;
    public int skippedComboProducts;
    public int comboTickets;
    public int orphanValidCombos;
    public int ledgers;
    public int adjustLedgers;
    public int walkInLedgers;
    public int skippedLedgerRows;
    public int productOrders;
    public int clientLogs;
    public int inUseSeats;
    public string? receiptPrinter;
    public int receiptPaperMm;
}

/// <summary>A product the FNET folder names, with the image file found for it (null when none).</summary>
public sealed class FnetImageCandidate
{
    public long serviceId { get; init; }
    public string name { get; init; } = "";
    public string? sourcePath { get; init; }
}
