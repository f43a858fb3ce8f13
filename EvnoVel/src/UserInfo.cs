// ReSharper disable once CheckNamespace
namespace EvnoVel
{
  /// <summary>
  /// Holds user attributes read from XML through BaseNode.
  /// </summary>
  public class UserInfo : BaseNode
  {
    public UserInfo()
    {
    }
  }
}
