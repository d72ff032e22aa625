// Stand-in of the Android platform: the Play billing client. It answers unpaid: it connects, returns product details for the ids asked, reports no purchases and ends every purchase flow as cancelled; only a test's RecordPurchase adds a purchase.
using Android.App;
using Android.Content;

namespace Android.BillingClient.Api
{
	public enum BillingResponseCode
	{
		ServiceTimeout = -3, FeatureNotSupported = -2, ServiceDisconnected = -1, Ok = 0, UserCanceled = 1, ServiceUnavailable = 2,
		BillingUnavailable = 3, ItemUnavailable = 4, DeveloperError = 5, Error = 6, ItemAlreadyOwned = 7, ItemNotOwned = 8, NetworkError = 12,
	}

	public enum ConnectionState { Disconnected = 0, Connecting = 1, Connected = 2, Closed = 3 }

	public enum PurchaseState { UnspecifiedState = 0, Purchased = 1, Pending = 2 }

	public class BillingResult : Java.Lang.Object
	{
		internal BillingResult(BillingResponseCode code, string debugMessage = "")
		{
			ResponseCode = code;
			DebugMessage = debugMessage;
		}

		public BillingResponseCode ResponseCode { get; }
		public string DebugMessage { get; }
	}

	public interface IPurchasesUpdatedListener
	{
		void OnPurchasesUpdated(BillingResult result, IList<Purchase> purchases);
	}

	public interface IBillingClientStateListener
	{
		void OnBillingServiceDisconnected();
		void OnBillingSetupFinished(BillingResult result);
	}

	public interface IPurchaseHistoryResponseListener
	{
		void OnPurchaseHistoryResponse(BillingResult result, IList<PurchaseHistoryRecord> purchaseHistoryRecordList);
	}

	public interface IAcknowledgePurchaseResponseListener
	{
		void OnAcknowledgePurchaseResponse(BillingResult result);
	}

	public class Purchase : Java.Lang.Object
	{
		internal Purchase(string productId, string originalJson, string signature)
		{
			Products = [productId];
			OriginalJson = originalJson;
			Signature = signature;
			PurchaseToken = "token-" + Guid.NewGuid().ToString("N");
		}

		public IList<string> Products { get; }
		public string OriginalJson { get; }
		public string Signature { get; }
		public string PurchaseToken { get; }
		/// <summary>
		/// Always Purchased in this stub; the Play class reads the state from the purchase data and
		/// can report Pending.
		/// </summary>
		public PurchaseState PurchaseState => PurchaseState.Purchased;
		public bool IsAcknowledged { get; internal set; }
	}

	public class PurchaseHistoryRecord : Java.Lang.Object
	{
	}

	public class ProductDetails : Java.Lang.Object
	{
		internal ProductDetails(string productId, string productType)
		{
			ProductId = productId;
			ProductType = productType;
		}

		public string ProductId { get; }
		public string ProductType { get; }

		public OneTimePurchaseOfferDetails GetOneTimePurchaseOfferDetails() =>
			ProductType == BillingClient.SkuType.Inapp ? new OneTimePurchaseOfferDetails() : null;

		public IList<SubscriptionOfferDetails> GetSubscriptionOfferDetails() =>
			ProductType == BillingClient.SkuType.Subs ? [new SubscriptionOfferDetails("offer-" + ProductId)] : null;

		public class OneTimePurchaseOfferDetails : Java.Lang.Object
		{
			internal OneTimePurchaseOfferDetails() { }
			/// <summary>
			/// A fixed price for every one-time product; the Play class gives the price and
			/// currency set for the product in the store.
			/// </summary>
			public string FormattedPrice => "$4.99";
		}

		public class SubscriptionOfferDetails : Java.Lang.Object
		{
			internal SubscriptionOfferDetails(string offerToken) => OfferToken = offerToken;
			public string OfferToken { get; }
		}
	}

	public class QueryProductDetailsResult : Java.Lang.Object
	{
		internal QueryProductDetailsResult(BillingResult result, IList<ProductDetails> productDetails)
		{
			Result = result;
			ProductDetails = productDetails;
		}

		public BillingResult Result { get; }
		public IList<ProductDetails> ProductDetails { get; }
	}

	public class QueryPurchasesResult : Java.Lang.Object
	{
		internal QueryPurchasesResult(BillingResult result, IList<Purchase> purchases)
		{
			Result = result;
			Purchases = purchases;
		}

		public BillingResult Result { get; }
		public IList<Purchase> Purchases { get; }
	}

	public class QueryProductDetailsParams : Java.Lang.Object
	{
		QueryProductDetailsParams(IList<Product> products) => Products = products;
		internal IList<Product> Products { get; }

		public static Builder NewBuilder() => new();

		public class Builder : Java.Lang.Object
		{
			IList<Product> products = [];
			internal Builder() { }
			public Builder SetProductList(IList<Product> productList) { products = productList; return this; }
			public QueryProductDetailsParams Build() => new(products);
		}

		public class Product : Java.Lang.Object
		{
			Product(string productId, string productType)
			{
				ProductId = productId;
				ProductType = productType;
			}

			internal string ProductId { get; }
			internal string ProductType { get; }

			public static Builder NewBuilder() => new();

			public class Builder : Java.Lang.Object
			{
				string productId, productType;
				internal Builder() { }
				public Builder SetProductId(string productId) { this.productId = productId; return this; }
				public Builder SetProductType(string productType) { this.productType = productType; return this; }
				public Product Build() => new(productId, productType);
			}
		}
	}

	public class BillingFlowParams : Java.Lang.Object
	{
		BillingFlowParams() { }

		public static Builder NewBuilder() => new();

		public class Builder : Java.Lang.Object
		{
			internal Builder() { }
			/// <summary>
			/// This builder and the other parameter builders below drop what they are given, so the
			/// flow and the queries never see the products, offers or product type; the Play
			/// builders keep these values.
			/// </summary>
			public Builder SetProductDetailsParamsList(IList<ProductDetailsParams> productDetailsParamsList) => this;
			public BillingFlowParams Build() => new();
		}

		public class ProductDetailsParams : Java.Lang.Object
		{
			ProductDetailsParams() { }

			public static Builder NewBuilder() => new();

			public class Builder : Java.Lang.Object
			{
				internal Builder() { }
				public Builder SetProductDetails(ProductDetails productDetails) => this;
				public Builder SetOfferToken(string offerToken) => this;
				public ProductDetailsParams Build() => new();
			}
		}
	}

	public class AcknowledgePurchaseParams : Java.Lang.Object
	{
		AcknowledgePurchaseParams(string purchaseToken) => PurchaseToken = purchaseToken;
		internal string PurchaseToken { get; }

		public static Builder NewBuilder() => new();

		public class Builder : Java.Lang.Object
		{
			string purchaseToken;
			internal Builder() { }
			public Builder SetPurchaseToken(string purchaseToken) { this.purchaseToken = purchaseToken; return this; }
			public AcknowledgePurchaseParams Build() => new(purchaseToken);
		}
	}

	public class QueryPurchasesParams : Java.Lang.Object
	{
		QueryPurchasesParams() { }

		public static Builder NewBuilder() => new();

		public class Builder : Java.Lang.Object
		{
			internal Builder() { }
			public Builder SetProductType(string productType) => this;
			public QueryPurchasesParams Build() => new();
		}
	}

	public class QueryPurchaseHistoryParams : Java.Lang.Object
	{
		QueryPurchaseHistoryParams() { }

		public static Builder NewBuilder() => new();

		public class Builder : Java.Lang.Object
		{
			internal Builder() { }
			public Builder SetProductType(string productType) => this;
			public QueryPurchaseHistoryParams Build() => new();
		}
	}

	public class BillingClient : Java.Lang.Object
	{
		static readonly List<Purchase> purchases = [];
		static event Action<Purchase> PurchaseRecorded;

		readonly IPurchasesUpdatedListener listener;

		BillingClient(IPurchasesUpdatedListener listener)
		{
			this.listener = listener;
			PurchaseRecorded += purchase => OnMain(() => listener?.OnPurchasesUpdated(new BillingResult(BillingResponseCode.Ok), [purchase]));
		}

		/// <summary>For tests only (nothing in the app calls it): records a purchase of the product, which later queries report, and tells every client's listener about it as a finished purchase flow would.</summary>
		public static void RecordPurchase(string productId, string originalJson, string signature)
		{
			var purchase = new Purchase(productId, originalJson, signature);
			lock (purchases)
				purchases.Add(purchase);
			PurchaseRecorded?.Invoke(purchase);
		}

		/// <summary>For tests only: forgets the recorded purchases.</summary>
		public static void ClearPurchases()
		{
			lock (purchases)
				purchases.Clear();
		}

		public static class SkuType
		{
			public const string Inapp = "inapp";
			public const string Subs = "subs";
		}

		public ConnectionState ConnectionState { get; private set; }

		public static Builder NewBuilder(Context context) => new();

		public class Builder : Java.Lang.Object
		{
			IPurchasesUpdatedListener listener;
			internal Builder() { }
			public Builder EnablePendingPurchases() => this;
			public Builder SetListener(IPurchasesUpdatedListener listener) { this.listener = listener; return this; }
			public BillingClient Build() => new(listener);
		}

		static void OnMain(Action action) => new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(action);

		public void StartConnection(IBillingClientStateListener listener)
		{
			// Connects at once and calls the listener on the calling thread before returning; the
			// Play client connects asynchronously and reports setup later.
			ConnectionState = ConnectionState.Connected;
			listener.OnBillingSetupFinished(new BillingResult(BillingResponseCode.Ok));
		}

		/// <summary>
		/// Returns details for every id asked, whether or not it exists; the Play client returns
		/// details only for products set up in the store.
		/// </summary>
		public Task<QueryProductDetailsResult> QueryProductDetailsAsync(QueryProductDetailsParams queryParams) =>
			Task.FromResult(new QueryProductDetailsResult(new BillingResult(BillingResponseCode.Ok),
				queryParams.Products.Select(p => new ProductDetails(p.ProductId, p.ProductType)).ToList()));

		/// <summary>The flow opens and the user leaves it: the listener hears "cancelled".</summary>
		public BillingResult LaunchBillingFlow(Activity activity, BillingFlowParams flowParams)
		{
			OnMain(() => listener?.OnPurchasesUpdated(new BillingResult(BillingResponseCode.UserCanceled), null));
			return new BillingResult(BillingResponseCode.Ok);
		}

		public Task<QueryPurchasesResult> QueryPurchasesAsync(QueryPurchasesParams queryParams)
		{
			// Returns every recorded purchase whatever product type was asked, since the builder
			// drops the type; the Play client lists only purchases of that type.
			lock (purchases)
				return Task.FromResult(new QueryPurchasesResult(new BillingResult(BillingResponseCode.Ok), purchases.ToList()));
		}

		public void QueryPurchaseHistory(QueryPurchaseHistoryParams queryParams, IPurchaseHistoryResponseListener listener) =>
			listener.OnPurchaseHistoryResponse(new BillingResult(BillingResponseCode.Ok), []);

		public void AcknowledgePurchase(AcknowledgePurchaseParams ackParams, IAcknowledgePurchaseResponseListener listener)
		{
			lock (purchases)
				foreach (var purchase in purchases.Where(p => p.PurchaseToken == ackParams.PurchaseToken))
					purchase.IsAcknowledged = true;
			listener.OnAcknowledgePurchaseResponse(new BillingResult(BillingResponseCode.Ok));
		}
	}
}
