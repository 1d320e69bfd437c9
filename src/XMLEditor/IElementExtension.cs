/*
 * Helper methods over IElement and INode for comparing names, reading and writing attributes,
 * filtering direct children, walking descendants and ancestors, and inserting new ElementNode
 * children. Every search matches names by plain string equality on the local name and namespace.
 * Each child filter checks ElementEquals or the node type before casting to IElement. Descendant
 * walks are lazy depth-first iterators in document order, and the list-returning FindDescendants
 * methods consume them. Attribute helpers without a namespace argument pass "", so they address
 * only attributes without a namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace XMLEditor
{
    /// <summary>
    /// 要素に対する拡張メソッド群
    /// </summary>
    public static class IElementExtension
    {
        /// <summary>
        /// 祖先要素を含むローカル宣言された名前空間の一覧を見つける
        /// </summary>
        /// <param name="element">要素</param>
        /// <returns>名前空間の一覧</returns>
        public static List<Tuple<string, string>> FindNamespace(this IElement element)
        {
            var namespaceList = new List<Tuple<string, string>>();
            FindNamespace(element, namespaceList);
            return namespaceList;
        }

        /// <summary>
        /// 祖先要素を含むローカル宣言された名前空間の一覧を見つける
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="result">見つかった結果</param>
        private static void FindNamespace(IElement element, List<Tuple<string, string>> result)
        {
            // Ancestors are visited before the element's own attributes, so the list runs from the
            // outermost to the innermost declaration, and a later entry for the same prefix is the
            // one in scope. Each tuple is (prefix, URI), with "" as the prefix of a default
            // namespace.
            if (element.Parent != null)
                FindNamespace(element.Parent, result);
            for (var i = 0; i < element.GetAttributesCount(); i++)
            {
                var attribute = element.GetAttribute(i);
                // Item1 is treated as the attribute's local name, Item2 as its namespace and Item3
                // as its value. xmlns="u" gives ("", "u") and xmlns:p="v" gives ("p", "v"); other
                // attributes are ignored.
                if (attribute.Item2 == "http://www.w3.org/2000/xmlns/"
                    && attribute.Item1 == "xmlns")
                {
                    result.Add(Tuple.Create("", attribute.Item3));
                }
                else if (attribute.Item2 == "http://www.w3.org/2000/xmlns/")
                {
                    result.Add(Tuple.Create(attribute.Item1, attribute.Item3));
                }
            }
        }

        #region ノードに対する操作

        /// <summary>
        /// ノードの要素としてのローカル名と名前空間が指定した値と等しいか。
        /// ノードが要素でないときは常に false を返す。
        /// </summary>
        /// <param name="node">ノード</param>
        /// <param name="localName">要素のローカル名</param>
        /// <param name="namespaceURI">要素の名前空間</param>
        public static bool ElementEquals(this INode node, string localName, string namespaceURI)
        {
            // A non-element node, or null, gives false. This lets the child filters below test any
            // node before casting it.
            IElement element = node as IElement;
            if (element == null)
                return false;
            return (element.LocalName == localName && element.NamespaceURI == namespaceURI);
        }

        #endregion

        #region 要素に対する操作

        /// <summary>
        /// 要素のローカル名と名前空間が指定した値と等しいか。
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="localName">要素のローカル名</param>
        /// <param name="namespaceURI">要素の名前空間</param>
        public static bool ElementEquals(this IElement element, string localName, string namespaceURI)
        {
            // This overload is chosen over the INode one whenever the argument is typed IElement.
            // Unlike that overload, a null element throws NullReferenceException here.
            return (element.LocalName == localName && element.NamespaceURI == namespaceURI);
        }

        /// <summary>
        /// 要素の属性値を取得する。
        /// 要素は名前空間なしの属性を受け取る。
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="localName">属性のローカル名</param>
        public static string GetAttribute(this IElement element, string localName)
        {
            // Passes "" as the namespace, so only attributes without a namespace are found.
            return element.GetAttribute(localName, "");
        }

        /// <summary>
        /// 要素の属性値が有効なint64符号付き値の構文を持っている場合、その値を int64 に変換して返します。
        /// 要素は名前空間なしの属性を受け取る。
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="localName">属性のローカル名</param>
        /// <param name="ifNull">属性値が無い場合</param>
        public static long GetAttributeLong(this IElement element, string localName, long ifNull)
        {
            return GetAttributeLong(element, localName, "", ifNull);
        }

        /// <summary>
        /// 要素の属性値が有効なint64符号付き値の構文を持っている場合、その値を int64 に変換して返します。
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="localName">属性のローカル名</param>
        /// <param name="namespaceURI">属性の名前空間</param>
        /// <param name="ifNull">属性値が無い場合</param>
        public static long GetAttributeLong(this IElement element, string localName, string namespaceURI, long ifNull)
        {
            // Only a missing attribute (a null value) yields ifNull. A present value goes through
            // long.Parse, so "42" gives 42, while "", "4.2" or a value out of Int64 range throws
            // FormatException or OverflowException.
            string value = element.GetAttribute(localName, namespaceURI);
            if (value == null)
                return ifNull;
            return long.Parse(value);
        }

        /// <summary>
        /// 要素に属性を設定する。
        /// 要素は名前空間なしの属性を受け取る。
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="localName">属性のローカル名</param>
        /// <param name="value">属性値</param>
        public static void SetAttribute(this IElement element, string localName, string value)
        {
            element.SetAttribute(localName, "", value);
        }

        /// <summary>
        /// 指定した要素の直下の子ノードのうち、指定した型で最初に見つかったノードを見つける。見つからなかった場合は null。
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="type">ノードのタイプ</param>
        public static INode First(this IElement element, XmlNodeType type)
        {
            // Looks only at direct children; FirstOrDefault gives null when no child has the
            // requested node type.
            return element.Children.FirstOrDefault(node => node.NodeType == type);
        }

        /// <summary>
        /// 指定した要素の直下の子ノードのうち、指定した型のノードの一覧を見つける
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="type">ノードのタイプ</param>
        public static List<INode> GetChildren(this IElement element, XmlNodeType type)
        {
            return element.Children.Where(node => node.NodeType == type).ToList();
        }

        /// <summary>
        /// 指定した要素の直下の子要素の一覧を見つける
        /// </summary>
        /// <param name="element">要素</param>
        public static List<IElement> GetElements(this IElement element)
        {
            // The cast relies on every node reporting Element being an IElement, which the
            // document's other walkers also assume.
            return element.Children.Where(node => node.NodeType == XmlNodeType.Element)
                .Select(node => (IElement)node).ToList();
        }

        /// <summary>
        /// 指定した要素の直下の子要素のうち最初に見つかった要素を見つける。見つからなかった場合は null。
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="localName">子要素のローカル名</param>
        /// <param name="namespaceURI">子要素の名前空間</param>
        public static IElement First(this IElement element, string localName, string namespaceURI)
        {
            // Casting the null from FirstOrDefault is allowed, so when nothing matches the method
            // returns null.
            return (IElement)element.Children.FirstOrDefault(node => node.ElementEquals(localName, namespaceURI));
        }

        /// <summary>
        /// 指定した要素の直下の一致する子要素の一覧を見つける
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="localName">子要素のローカル名</param>
        /// <param name="namespaceURI">子要素の名前空間</param>
        public static List<IElement> GetChildren(this IElement element, string localName, string namespaceURI)
        {
            return element.Children.Where(node => node.ElementEquals(localName, namespaceURI))
                                  .Select(node => (IElement)node).ToList();
        }

        /// <summary>
        /// 指定した要素から、ネストした名前を順にたどって一致する子孫要素の一覧を見つける
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="nestedNames">子要素の名前をネストしたもの</param>
        public static List<IElement> GetChildren(this IElement element, params Tuple<string, string>[] nestedNames)
        {
            var result = new List<IElement>();
            // Starts by matching nestedNames[0] against the element's direct children.
            FindElements(element, result, 0, nestedNames);
            return result;
        }

        /// <summary>
        /// 指定した要素から、ネストした名前を順にたどって一致する子孫要素を結果に追加する
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="result">見つかった要素</param>
        /// <param name="nlevel">探索する名前のレベル</param>
        /// <param name="nestedNames">子要素の名前をネストしたもの</param>
        private static void FindElements(IElement element, List<IElement> result, int nlevel, Tuple<string, string>[] nestedNames)
        {
            // At the last name, matching children are collected; at earlier levels, only matching
            // children are descended into with the next name. For names (a, b), the result is
            // every b child of every a child of the starting element. With an empty array the
            // last-level test never succeeds and nestedNames[0] is read, which throws
            // IndexOutOfRangeException as soon as the element has a child.
            if (nestedNames.Length - 1 == nlevel)
            {
                foreach (var node in element.Children)
                {
                    if (node.ElementEquals(nestedNames[nlevel].Item1, nestedNames[nlevel].Item2))
                        result.Add((IElement)node);
                }
            }
            else
            {
                foreach (var node in element.Children)
                {
                    if (node.ElementEquals(nestedNames[nlevel].Item1, nestedNames[nlevel].Item2))
                        FindElements((IElement)node, result, nlevel + 1, nestedNames);
                }
            }
        }

        /// <summary>
        /// 指定した要素の子孫ノードを、深さ優先探索で、1つずつ返す
        /// </summary>
        /// <param name="element">要素</param>
        public static IEnumerable<INode> EachDescendantNodes(this IElement element)
        {
            // Yields each child before its subtree, so nodes come in document order with text and
            // comments included. Nothing runs until the sequence is enumerated.
            foreach (var child in element.Children)
            {
                yield return child;

                IElement elem = child as IElement;
                if (elem != null)
                {
                    foreach (INode node in EachDescendantNodes(elem))
                        yield return node;
                }
            }
        }

        /// <summary>
        /// 指定した要素の子孫要素を、深さ優先探索で、1つずつ返す
        /// </summary>
        /// <param name="element">要素</param>
        public static IEnumerable<IElement> EachDescendants(this IElement element)
        {
            // Only element children are yielded and descended into; non-element nodes are skipped.
            foreach (var node in element.Children)
            {
                IElement child = node as IElement;
                if (child != null)
                {
                    yield return child;
                    foreach (IElement node2 in EachDescendants(child))
                        yield return node2;
                }
            }
        }

        /// <summary>
        /// 指定した要素の祖先要素のうち最初に見つかった要素を見つける。見つからなかった場合は null。
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="localName">祖先要素のローカル名</param>
        /// <param name="namespaceURI">祖先要素の名前空間</param>
        public static IElement FindAnancestor(this IElement element, string localName, string namespaceURI)
        {
            // Starts at the parent, so the element itself is never returned, and stops when Parent
            // is null.
            for (var ancestor = element.Parent; ancestor != null; ancestor = ancestor.Parent)
                if (ancestor.ElementEquals(localName, namespaceURI))
                    return ancestor;
            return null;
        }

        /// <summary>
        /// 指定した要素の子孫要素のうち指定した名前の要素の一覧を見つける
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="localName">子要素のローカル名</param>
        /// <param name="namespaceURI">子要素の名前空間</param>
        public static List<IElement> FindDescendants(this IElement element, string localName, string namespaceURI)
        {
            var result = new List<IElement>();
            foreach (var child in element.EachDescendants())
            {
                if (child.ElementEquals(localName, namespaceURI))
                    result.Add(child);
            }
            return result;
        }

        /// <summary>
        /// 指定した要素の子孫要素のうち指定した名前の要素の一覧を見つける。
        /// 削除済みの要素は結果に含まない。
        /// </summary>
        /// <param name="element">要素</param>
        /// <param name="localName">子要素のローカル名</param>
        /// <param name="namespaceURI">子要素の名前空間</param>
        public static List<IElement> FindDescendantExcludeRemoved(this IElement element, string localName, string namespaceURI)
        {
            var result = new List<IElement>();
            foreach (var child in element.EachDescendants())
            {
                // Only each element's own IsRemove flag is checked, not IsRemoveNested. A
                // descendant whose ancestor is flagged as removed, but which is not flagged
                // itself, is still returned.
                if (!child.IsRemove && child.ElementEquals(localName, namespaceURI))
                    result.Add(child);
            }
            return result;
        }

        /// <summary>
        /// 要素に要素を追加する。
        /// </summary>
        /// <param name="parent">親要素</param>
        /// <param name="newChild">新しい子</param>
        public static void AppendChild(this IElement parent, INode newChild)
        {
            // Delegates to the element's InsertBefore with null as the reference node.
            parent.InsertBefore(newChild, null);
        }

        /// <summary>
        /// 要素に要素を追加する。
        /// </summary>
        /// <param name="parent">親要素</param>
        /// <param name="localName">新しい子のローカル名</param>
        /// <param name="namespaceURI">新しい子の名前空間</param>
        /// <returns>追加した要素</returns>
        public static IElement AppendChild(this IElement parent, string localName, string namespaceURI)
        {
            return parent.InsertBefore(localName, namespaceURI, null);
        }

        /// <summary>
        /// 指定した位置に要素を挿入する。
        /// </summary>
        /// <param name="parent">親要素</param>
        /// <param name="localName">新しい子のローカル名</param>
        /// <param name="namespaceURI">新しい子の名前空間</param>
        /// <param name="refNode">要素を挿入する位置を特定するノード</param>
        /// <returns>挿入した要素</returns>
        public static IElement InsertAfter(this IElement parent, string localName, string namespaceURI, INode refNode)
        {
            // The new ElementNode gets parent as its parent before insertion, so its Document and
            // IsRemoveNested resolve through that element.
            var newChild = new ElementNode(parent, localName, namespaceURI);
            parent.InsertAfter(newChild, refNode);
            return newChild;
        }

        /// <summary>
        /// 指定した位置に要素を挿入する。
        /// </summary>
        /// <param name="parent">親要素</param>
        /// <param name="localName">新しい子のローカル名</param>
        /// <param name="namespaceURI">新しい子の名前空間</param>
        /// <param name="refNode">要素を挿入する位置を特定するノード</param>
        /// <returns>挿入した要素</returns>
        public static IElement InsertBefore(this IElement parent, string localName, string namespaceURI, INode refNode)
        {
            // Works like InsertAfter but places the new element before refNode; AppendChild passes
            // null here.
            var newChild = new ElementNode(parent, localName, namespaceURI);
            parent.InsertBefore(newChild, refNode);
            return newChild;
        }

        #endregion
    }
}
