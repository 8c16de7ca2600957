/*
 * Carries what LicenseTracker.RegisterSession returns: the tuple's first item becomes Id and its
 * second becomes Products.
 */
using System.Collections.Generic;
using DistributedLicense.License;

namespace DistributedLicense.Session
{
    public class BookSessionResponse
	{
		private readonly string id;
		private readonly IReadOnlyList<Product> products;

		public BookSessionResponse((string, IReadOnlyList<Product>) sessionState)
		{
			id = sessionState.Item1;
			products = sessionState.Item2;
		}

		public string Id => id;

		public IReadOnlyList<Product> Products => products;
	}
}
