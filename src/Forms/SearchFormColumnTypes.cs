/*
 * Names the value kinds a search form column can hold.
 */
namespace PriraTor.Connectors.Xero.Forms
{
	public enum SearchFormColumnTypes
	{
		Boolean,
		Date,
		Decimal,
		Integer,
		String
	}
}
