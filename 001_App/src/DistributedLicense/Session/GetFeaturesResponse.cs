/*
 * Mutable data object that GetFeaturesHandler fills through an object initializer, one per
 * FeatureState, and returns as the feature list.
 */
namespace DistributedLicense.Session
{
    public class GetFeaturesResponse
	{
		private int id;
		private string name;
		private int quantity;
		private int maxQuantity;
		private string[] aliases;

		public int Id { get => id; set => id = value; }

		public string Name { get => name; set => name = value; }

		public int Quantity { get => quantity; set => quantity = value; }

		public int MaxQuantity { get => maxQuantity; set => maxQuantity = value; }

		public string[] Aliases { get => aliases; set => aliases = value; }
	}
}
