using System.Collections.Generic;

public partial class BusinessData
{
    /// <summary>
    /// Holds the full account label, code followed by the Turkish name, so any lookup that matches
    /// this string must use the same text exactly.
    /// </summary>
    public const string GivenAdvanceAccount = "159 Verilen sipariş avansları";
    public const string ReceivedAdvanceAccount = "340 Alınan sipariş avansları";
    /// <summary>
    /// Prefix joined to a production job reference in generated material requests; changing it
    /// breaks matching against requests already saved with the old text.
    /// </summary>
    private const string MaterialRequestPrefix = "MRP kaynak iş emri: ";
    /// <summary>
    /// Fixed description placed ahead of the plan summary text on each generated material request
    /// draft.
    /// </summary>
    private const string MaterialRequestDescription = "Çok seviyeli net ihtiyaç taslağı. Fiyat, vergi ve tedarik tarihi teklif aşamasında belirlenir. Plan özeti: ";
    /// <summary>
    /// Static readonly arrays can still have their elements changed by any caller; only the
    /// references are fixed.
    /// </summary>
    public static readonly string[] AdvanceTypes;
    public static readonly string[] Accounts;
    public static readonly string[] EDocumentKinds;
    public static readonly string[] AccountClasses;
    public static readonly string[] ManualAccounts;
    public static readonly string[] ProductionTypes;
    public static readonly string[] ServiceStates;
    public static readonly string[] TrackingModes;
    private List<ItemCard> items;
    private List<PartyCard> parties;
    private List<Entry> entries;
    private List<ServiceCard> services;
    /// <summary>
    /// Path of the file last loaded or saved.
    /// </summary>
    private string lastPath;
    private List<CashShift> cashShifts;
    private List<BranchCard> branches;
    private List<WarehouseCard> warehouses;
    private List<FinanceCard> finances;
    private string profileName;
    private string profileTaxNo;
    private string profileAuthority;
    private string profileLogo;
    private string profileAddress;
    private string profileContact;

    private List<FixedAssetCard> assets;
    private List<LedgerAccount> ledgerAccounts;
    private List<JournalVoucher> vouchers;
    private List<string> recentFiles;
    private List<CartDraft> cartDrafts;
    private List<OutsideOrder> outsideOrders;
    private List<PeriodLockEvent> periodLockEvents;
    private List<ProductRecipe> recipes;
    private List<ProductionJob> productionJobs;
    private List<ScaleBarcodeRule> scaleRules;
    private List<ServiceCase> serviceCases;
    private List<Settlement> settlements;
    private List<StockQualityEvent> stockQualityEvents;
    private List<TradePlan> tradePlans;
    private List<VatCategoryDefault> vatDefaults;
    private List<VatChangeEvent> vatChangeEvents;
}
