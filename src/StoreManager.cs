/*
 * Wraps Unity IAP for two products. Initialize starts the asynchronous setup, and OnInitialized or
 * OnInitializeFailed later ends it; both clear the busy flag so a failed setup can be retried, and
 * only OnInitialized stores the controller that makes Initialized true. Only one pending callback
 * is kept at a time: Purchase or RestorePurchases stores it, and Report passes the store's answer
 * to it once and then clears it, so a second request made before the first answer replaces the
 * first callback. Apart from ProducAvailable, the public queries use the controller and extensions
 * directly, so they need the store initialised.
 */
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// The in-app store: the VIP subscription and the remove-ads purchase. It starts initialising in
/// Awake; the game asks again before it opens the settings.
/// </summary>
public class StoreManager : MonoBehaviour, IStoreListener
{
    public const string VIPSubscription = "com.prinorix.emojicraft.weeklyvipsubscription";
    public const string RemoveAds = "remove_ads";

    public delegate void PurchaseCallback(bool success, Product product, PurchaseFailureReason reason);

    public static StoreManager Instance { get; private set; }

    private IStoreController _controller;
    private IExtensionProvider _extensions;
    private bool _initializing;
    private PurchaseCallback _callback;

    public bool Initialized => _controller != null;

    void Awake()
    {
        Instance = this;
        Initialize();
    }

    /// <summary>
    /// Does nothing while the store is initialising or once it is ready.
    /// </summary>
    public void Initialize()
    {
        if (_initializing || Initialized)
        {
            return;
        }
        _initializing = true;
        var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        builder.AddProduct(VIPSubscription, ProductType.Subscription);
        builder.AddProduct(RemoveAds, ProductType.NonConsumable);
        UnityPurchasing.Initialize(this, builder);
    }

    public bool ProducAvailable(string productId)
    {
        // Before initialisation, or for an unknown id, this gives false instead of throwing.
        Product product = Initialized ? _controller.products.WithID(productId) : null;
        return product != null && product.availableToPurchase;
    }

    public string GetPrice(string productId)
    {
        // WithID returns null for an id not registered in Initialize, and this line then throws.
        return _controller.products.WithID(productId).metadata.localizedPriceString;
    }

    public bool isSubscriptionActive(string productId)
    {
        Product product = _controller.products.WithID(productId);
        return product != null && product.hasReceipt;
    }

    public void Purchase(string productId, PurchaseCallback callback)
    {
        _callback = callback;
        _controller.InitiatePurchase(productId);
    }

    /// <summary>
    /// Restored products come back through ProcessPurchase; a restore that finds nothing reports a
    /// failure.
    /// </summary>
    public void RestorePurchases(PurchaseCallback callback)
    {
        _callback = callback;
        _extensions.GetExtension<IGooglePlayStoreExtensions>().RestoreTransactions(result =>
        {
            // If ProcessPurchase already reported a restored product, Report cleared _callback, so
            // this skips a second, failing report. A newer Purchase or restore keeps its own
            // callback in the same way.
            if (_callback == callback)
            {
                _callback = null;
                callback(false, null, result ? PurchaseFailureReason.Unknown : PurchaseFailureReason.PurchasingUnavailable);
            }
        });
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        _controller = controller;
        _extensions = extensions;
        _initializing = false;
    }

    public void OnInitializeFailed(InitializationFailureReason error)
    {
        Debug.LogWarning("Store initialisation failed: " + error);
        _initializing = false;
    }

    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        Report(true, e.purchasedProduct, PurchaseFailureReason.Unknown);
        // Complete tells Unity IAP the purchase is finished, so it is not delivered again on the
        // next launch.
        return PurchaseProcessingResult.Complete;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
    {
        Report(false, product, reason);
    }

    void Report(bool success, Product product, PurchaseFailureReason reason)
    {
        PurchaseCallback callback = _callback;
        _callback = null;
        if (callback != null)
        {
            callback(success, product, reason);
        }
    }
}
