/*
 * Sort orders available for search results.
 */
namespace WPReddit.ViewModels
{
	public enum SearchSortMode
	{
		Relevance, //Default
		Top,
		New
	}
}
