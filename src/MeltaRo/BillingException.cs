/*
 * Wraps a failed Play Billing result in an exception so callers can catch it.
 */
using System;
using Android.BillingClient.Api;

namespace MeltaRo
{
   internal sealed class BillingException : Exception
   {
      public BillingResult BillingResult;

      public BillingException(BillingResult billingResult)
      {
         BillingResult = billingResult;
      }
   }
}
