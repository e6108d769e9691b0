using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Lantelin.Cloud.Lib.Job.T2Prov
{
    public static class RemoveEmptyNodesExtension
    {
        public static void RemoveEmptyNodes(this XmlDocument xmldoc)
        {
            // Matches elements with no child nodes at all, so an element holding only attributes
            // is removed too.
            var nodesToDelete = xmldoc.SelectNodes("//*[not(node())]");

            // Single pass: a parent left empty by these removals stays, unlike the XDocument
            // overload.
            for (int i = nodesToDelete.Count - 1; i >= 0; i--)
            {
                var node = nodesToDelete[i];

                node.ParentNode.RemoveChild(node);
            }
        }

        public static void RemoveEmptyNodes(this XDocument xmldoc)
        {
            // When you remove the deepest child node, its parent
            // becomes childless as well. To keep it simple, I repetitively evaluate the
            // query.
            var nodesToDelete = xmldoc.XPathSelectElements("//*[not(node())]").FirstOrDefault();

            // Repeats until nothing empty is left, so emptied parents, even the root, go too.
            while (nodesToDelete != null)
            {
                nodesToDelete.Remove();
                nodesToDelete = xmldoc.XPathSelectElements("//*[not(node())]").FirstOrDefault();
            }
        }
    }
}
