// Stand-in for Prime31's GoogleIAB: billing answers unpaid; a purchase succeeds only through a test's TestPurchaseHandler.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class GoogleIAB
{
	private const string BILLING_UNAVAILABLE = "billing unavailable in this build";

	// Set only by tests: given (sku, developerPayload), returns the purchase to complete, or null to fail it.
	public static Func<string, string, GooglePurchase> TestPurchaseHandler;

	private static string mPublicKey;
	private static List<GooglePurchase> mOwnedPurchases = new List<GooglePurchase>();

	public static void init(string publicKey)
	{
		mPublicKey = publicKey;
		GoogleIABManager.RaiseBillingSupported();
	}

	// Answers with the purchases made and not yet consumed (none, unless a test made one); no sku details are known here.
	public static void queryInventory(string[] skus)
	{
		if (mPublicKey == null)
		{
			GoogleIABManager.RaiseQueryInventoryFailed("billing not initialised");
			return;
		}
		List<GooglePurchase> purchases = new List<GooglePurchase>();
		foreach (GooglePurchase purchase in mOwnedPurchases)
		{
			if (Array.IndexOf(skus, purchase.productId) >= 0)
			{
				purchases.Add(purchase);
			}
		}
		GoogleIABManager.RaiseQueryInventorySucceeded(purchases, new List<GoogleSkuInfo>());
	}

	// The billing service answers on a later frame: from a coroutine of an object that goes once it has answered.
	public static void purchaseProduct(string sku, string developerPayload)
	{
		Answer answer = new GameObject("GoogleIAB").AddComponent<Answer>();
		answer.StartCoroutine(Purchase(answer, sku, developerPayload));
	}

	private static IEnumerator Purchase(Answer answer, string sku, string developerPayload)
	{
		yield return null;
		UnityEngine.Object.Destroy(answer.gameObject);
		GooglePurchase purchase = null;
		if (mPublicKey != null && TestPurchaseHandler != null)
		{
			purchase = TestPurchaseHandler(sku, developerPayload);
		}
		if (purchase == null)
		{
			GoogleIABManager.RaisePurchaseFailed(BILLING_UNAVAILABLE);
			yield break;
		}
		mOwnedPurchases.Add(purchase);
		GoogleIABManager.RaisePurchaseSucceeded(purchase);
	}

	public static void consumeProduct(string sku)
	{
		mOwnedPurchases.RemoveAll(delegate(GooglePurchase purchase) { return purchase.productId == sku; });
	}

	private class Answer : MonoBehaviour
	{
	}
}
