/// <summary>
/// Exposes one integer hash code for the page's layout scope.
/// </summary>
public interface IDiyPage
{
    int GetLayoutScopeHashCode();
}
