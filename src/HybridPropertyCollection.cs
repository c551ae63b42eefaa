/*
 * A list of strings that adds no members to List<string>.
 */
using System.Collections.Generic;

namespace Catalyst.SharePoint.Authentication
{
    public class HybridPropertyCollection : List<string>
    {
    }
}
