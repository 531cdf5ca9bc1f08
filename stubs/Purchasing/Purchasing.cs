// Stand-in for Unity IAP (UnityEngine.Purchasing), the billing service: the store API that
// StoreManager uses. It answers unpaid: products get their prices from the store's catalogue
// (StoreStandIn.Catalogue), every purchase fails with PaymentDeclined, restoring finds nothing
// and no product has a receipt.
// Only a test's own StoreStandIn.NextPurchaseSucceeds makes one purchase succeed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable, NonConsumable, Subscription }

    public enum PurchaseFailureReason { PurchasingUnavailable, ExistingPurchasePending, ProductUnavailable, SignatureInvalid, UserCancelled, PaymentDeclined, DuplicateTransaction, Unknown }

    public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }

    public enum PurchaseProcessingResult { Complete, Pending }

    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            this.type = type;
        }

        public string id { get; }
        public ProductType type { get; }
    }

    public class ProductMetadata
    {
        public ProductMetadata(decimal price, string currency)
        {
            localizedPrice = price;
            isoCurrencyCode = currency;
            // Unity IAP takes the price string from the store in the shopper's locale. Here it is
            // built from a three-currency symbol table and two invariant decimals, so 4.99 in USD
            // reads $4.99.
            string symbol = currency == "USD" ? "$" : currency == "EUR" ? "€" : currency == "GBP" ? "£" : currency + " ";
            localizedPriceString = symbol + price.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public decimal localizedPrice { get; }
        public string isoCurrencyCode { get; }
        public string localizedPriceString { get; }
    }

    public class Product
    {
        internal Product(ProductDefinition definition, ProductMetadata metadata, bool available)
        {
            this.definition = definition;
            this.metadata = metadata;
            availableToPurchase = available;
        }

        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; }
        public bool availableToPurchase { get; }
        // True only after a purchase that a test let succeed.
        public bool hasReceipt { get; internal set; }
    }

    public class ProductCollection
    {
        internal ProductCollection(Product[] all)
        {
            this.all = all;
        }

        public Product[] all { get; }

        public Product WithID(string id)
        {
            return all.FirstOrDefault(p => p.definition.id == id);
        }
    }

    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product product)
        {
            purchasedProduct = product;
        }

        public Product purchasedProduct { get; }
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product product, PurchaseFailureReason reason);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
        void InitiatePurchase(string productId);
    }

    public interface IStoreExtension { }

    public interface IGooglePlayStoreExtensions : IStoreExtension
    {
        void RestoreTransactions(Action<bool> callback);
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>() where T : IStoreExtension;
    }

    public interface IPurchasingModule { }

    public class StandardPurchasingModule : IPurchasingModule
    {
        public static StandardPurchasingModule Instance()
        {
            return new StandardPurchasingModule();
        }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<Product> Products = new List<Product>();

        /// <summary>
        /// Both modules are ignored, so every builder starts empty and gets products only from
        /// AddProduct.
        /// </summary>
        public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest)
        {
            return new ConfigurationBuilder();
        }

        // A product that the store's catalogue does not hold cannot be bought.
        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            decimal price;
            bool known = StoreStandIn.Catalogue.TryGetValue(id, out price);
            Products.RemoveAll(p => p.definition.id == id);
            // Every product is priced in USD. An id missing from the catalogue gets price 0 and is
            // not available to buy.
            Products.Add(new Product(new ProductDefinition(id, type), new ProductMetadata(price, "USD"), known));
            return this;
        }
    }

    public static class UnityPurchasing
    {
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            Product[] products = builder.Products.ToArray();
            Debug.Log("IAP> initializing with " + products.Length + " products");
            StoreStandIn.Later(() =>
            {
                // Unity IAP reports NoProductsAvailable when none of the products is available in
                // the store. Here that happens only when no product was added at all, so a builder
                // of unknown ids still initializes.
                if (products.Length == 0)
                {
                    Debug.Log("IAP> initialization failed: no products");
                    listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable);
                    return;
                }
                Debug.Log("IAP> initialized: " + string.Join(", ", products.Select(p => p.definition.id + " " + p.metadata.localizedPriceString)));
                listener.OnInitialized(new StoreController(listener, products), new ExtensionProvider());
            });
        }
    }

    class StoreController : IStoreController
    {
        readonly IStoreListener _listener;
        bool _pending;

        public StoreController(IStoreListener listener, Product[] products)
        {
            _listener = listener;
            this.products = new ProductCollection(products);
        }

        public ProductCollection products { get; }

        public void InitiatePurchase(string productId)
        {
            InitiatePurchase(products.WithID(productId) ?? new Product(new ProductDefinition(productId, ProductType.Consumable), new ProductMetadata(0m, "USD"), false));
        }

        public void InitiatePurchase(Product product)
        {
            Debug.Log("IAP> purchase " + product.definition.id);
            PurchaseFailureReason reason = PurchaseFailureReason.PaymentDeclined;
            bool succeeds = false;
            if (!product.availableToPurchase)
            {
                reason = PurchaseFailureReason.ProductUnavailable;
            }
            else if (_pending)
            {
                reason = PurchaseFailureReason.ExistingPurchasePending;
            }
            else
            {
                _pending = true;
                succeeds = StoreStandIn.NextPurchaseSucceeds;
                StoreStandIn.NextPurchaseSucceeds = false;
            }
            StoreStandIn.Later(() =>
            {
                if (reason != PurchaseFailureReason.ExistingPurchasePending)
                {
                    _pending = false;
                }
                if (succeeds)
                {
                    product.hasReceipt = true;
                    Debug.Log("IAP> purchased " + product.definition.id);
                    // The returned PurchaseProcessingResult is ignored, so Pending does not keep
                    // the transaction open. In Unity IAP it waits for ConfirmPendingPurchase.
                    _listener.ProcessPurchase(new PurchaseEventArgs(product));
                }
                else
                {
                    Debug.Log("IAP> purchase of " + product.definition.id + " failed: " + reason);
                    _listener.OnPurchaseFailed(product, reason);
                }
            });
        }
    }

    class ExtensionProvider : IExtensionProvider, IGooglePlayStoreExtensions
    {
        public T GetExtension<T>() where T : IStoreExtension
        {
            return this is T extension ? extension : default(T);
        }

        public void RestoreTransactions(Action<bool> callback)
        {
            Debug.Log("IAP> restoring transactions: nothing to restore");
            StoreStandIn.Later(() => callback(true));
        }
    }
}
