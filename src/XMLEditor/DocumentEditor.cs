/*
 * Loads an XML file into an editable tree, offers searches and walks over its elements, and writes
 * the tree back out. Parse opens the file with an XmlReader that keeps whitespace and comments.
 * ReadRoot, ReadChildren and ReadNode then pull nodes recursively, and each leaves the reader on
 * the node after the one it consumed. Elements whose name matches a CustomOption are built by that
 * option's factory and the rest become ElementNode; any element may read its own children instead
 * of the generic loop. Update and the traversal methods need Parse to have run first, because they
 * iterate rootNodes, which stays null until then.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;

namespace XMLEditor
{
    /// <summary>
    /// XMLドキュメントを読み込み、編集して書き出す
    /// </summary>
    public class DocumentEditor
    {
        /// <summary>
        /// 名前テーブルで共有された要素名を参照で比較するためのキー
        /// </summary>
        private class RefferenceName : IEquatable<RefferenceName>
        {
            /// <summary>要素のローカル名</summary>
            public readonly string localName;
            /// <summary>要素の名前空間</summary>
            public readonly string namespaceURI;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="localName">要素のローカル名</param>
            /// <param name="namespaceURI">要素の名前空間</param>
            public RefferenceName(string localName, string namespaceURI)
            {
                this.localName = localName;
                this.namespaceURI = namespaceURI;
            }

            /// <summary>
            /// Compares the two name strings by reference, not by content. This works because Parse
            /// adds the option names to the reader's NameTable, and the reader returns names
            /// atomized in that same table, so equal names from that reader share one string
            /// instance.
            /// </summary>
            public bool Equals(RefferenceName other)
            {
                return ReferenceEquals(localName, other.localName)
                    && ReferenceEquals(namespaceURI, other.namespaceURI);
            }

            public override bool Equals(object obj)
            {
                RefferenceName other = obj as RefferenceName;
                // Any argument that is not a RefferenceName, including null, gives false.
                if (other == null)
                    return false;
                return Equals(other);
            }

            public override int GetHashCode()
            {
                // Uses identity hashes of both strings so the hash agrees with the reference-based
                // Equals. Two strings with equal content but different instances hash and compare
                // as different keys.
                return RuntimeHelpers.GetHashCode(localName) ^ RuntimeHelpers.GetHashCode(namespaceURI);
            }
        }

        /// <summary>ファイル名</summary>
        private string filePath;
        /// <summary>ルートのノードの配列</summary>
        private List<INode> rootNodes;
        /// <summary>名前空間</summary>
        private List<Tuple<string, string>> namespaceList = new List<Tuple<string, string>>();
        /// <summary>名前空間の接頭辞として使われているかどうか</summary>
        private HashSet<string> usedPrefix = new HashSet<string>();
        /// <summary>カスタムオプション</summary>
        private CustomOption[] customOptions;
        /// <summary>要素名からカスタムオプションを引く辞書（解析中のみ）</summary>
        private Dictionary<RefferenceName, CustomOption> customOptionsDic;
        /// <summary>要素ごとに上書きされた既定の名前空間</summary>
        private Dictionary<IElement, string> overrideDefaultNamespace = new Dictionary<IElement, string>(new ReferenceEqualityComparer<IElement>());
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="filePath">ファイル名</param>
        /// <param name="customOptions">カスタムオプション</param>
        public DocumentEditor(string filePath, params CustomOption[] customOptions)
        {
            // Only stores the arguments. The file is not opened until Parse, and the options are
            // turned into a lookup only there.
            this.filePath = filePath;
            this.customOptions = customOptions;
        }

        /// <summary>
        /// 名前空間を登録する
        /// </summary>
        /// <param name="elem">要素</param>
        /// <param name="prefix">接頭辞</param>
        /// <param name="namespaceURI">名前空間</param>
        public void RegisterNamespace(IElement elem, string prefix, string namespaceURI)
        {
            // 既定の名前空間の上書き
            if (prefix == "xmlns")
            {
                // Dictionary.Add throws ArgumentException if the same element is registered as a
                // default-namespace override twice. An override is kept per element and never
                // enters namespaceList or usedPrefix.
                overrideDefaultNamespace.Add(elem, namespaceURI);
                return;
            }
            // 入っていないとき
            if (namespaceList.Where(ns => (ns.Item1 == namespaceURI)).Any() == false)
            {
                // 使用中の接頭辞はリネーム
                if (usedPrefix.Add(prefix) == false)
                {
                    // Renaming example: if "a" is taken, "a1" is tried, then "a2", and so on.
                    // HashSet.Add both tests and claims the prefix, so the loop stops on the first
                    // free one.
                    var basePrefix = prefix;
                    var i = 1;
                    while (usedPrefix.Add(prefix = basePrefix + i) == false)
                        ++i;
                }
                // Each URI is stored once, with the prefix it got first. A later registration of
                // the same URI keeps the earlier prefix and does not reserve the new one.
                namespaceList.Add(Tuple.Create(namespaceURI, prefix));
            }
        }

        /// <summary>
        /// 要素で上書きされた既定の名前空間を取得する
        /// </summary>
        /// <param name="elem">要素</param>
        /// <returns>上書きされた名前空間。無い場合は null</returns>
        public string GetDefaultNamespace(IElement elem)
        {
            string result;
            // An element registered with prefix "xmlns" maps to its URI; any other element yields
            // null.
            if (overrideDefaultNamespace.TryGetValue(elem, out result))
                return result;
            return null;
        }

        /// <summary>
        /// 名前空間URIから接頭辞を見つける
        /// </summary>
        /// <param name="namespaceURI">名前空間</param>
        /// <returns>接頭辞。見つからなかった場合は null</returns>
        public string GetNamespacePrefix(string namespaceURI)
        {
            // Linear search in registration order. RegisterNamespace stores each URI only once, so
            // the first hit is the only one.
            foreach (var ns in namespaceList)
            {
                if (ns.Item1 == namespaceURI)
                    return ns.Item2;
            }
            return null;
        }

        /// <summary>
        /// 登録された名前空間を書き出す
        /// </summary>
        /// <param name="w">XML書出し先</param>
        public void WriteNamespaces(XmlWriter w)
        {
            foreach (var ns in namespaceList)
            {
                // Emits xmlns:prefix="uri" for every registered namespace in registration order.
                // XmlWriter accepts attributes only while a start tag is open, so this must be
                // called right after a WriteStartElement. Default-namespace overrides are not
                // written here.
                w.WriteAttributeString("xmlns", ns.Item2, "http://www.w3.org/2000/xmlns/", ns.Item1);
            }
        }

        /// <summary>
        /// XMLを解析した
        /// </summary>
        public bool IsParsed
        {
            get
            {
                // rootNodes is assigned only after ReadRoot returns inside Parse, so this becomes
                // true once the tree has been read.
                return rootNodes != null;
            }
        }

        /// <summary>
        /// XMLを解析する
        /// </summary>
        public virtual void Parse()
        {
            // 空白とコメントを読み飛ばさないようにする
            var readerSetting = new XmlReaderSettings()
            {
                IgnoreWhitespace = false,
                IgnoreComments = false,
            };

            // FileMode.Open throws if the file is missing. Both the stream and the reader are
            // disposed whether parsing ends normally or fails.
            using (var inputStream = new FileStream(this.filePath, FileMode.Open, FileAccess.Read))
                using (var r = XmlReader.Create(inputStream, readerSetting))
                {
                    // カスタムオプションを辞書に登録する
                    customOptionsDic = customOptions.ToDictionary(
                        item => new RefferenceName(r.NameTable.Add(item.localName), r.NameTable.Add(item.namespaceURI)));

                    // A new reader starts before the first node with NodeType None, so without
                    // this Read, ReadRoot would return an empty list at once.
                    r.Read();

                    // ツリーの解析
                    rootNodes = ReadRoot(r);

                    // オプション辞書を解放
                    customOptionsDic = null;
                }
        }

        /// <summary>
        /// ルートのノードを処理する
        /// </summary>
        /// <param name="r">読み込み元</param>
        /// <returns>ルートのノードの一覧</returns>
        private List<INode> ReadRoot(XmlReader r)
        {
            var result = new List<INode>();

            while (true)
            {
                // Loops until the reader reaches the end of input (None). Each branch advances the
                // reader, which is what lets the loop end. Root-level comments, whitespace and
                // declarations become OtherNode entries alongside the root element.
                switch (r.NodeType)
                {
                    case XmlNodeType.None:
                        return result;
                    case XmlNodeType.EndElement:
                        // An end tag at root level is skipped without producing a node.
                        r.Read();
                        break;
                    case XmlNodeType.Element:
                        // 直ちにRoot要素が閉じるか
                        var isEmptyElement = r.IsEmptyElement;

                        // Root要素
                        var rootElement = new RootElement(this);
                        // IsEmptyElement was captured before this call, so the value refers to the
                        // start tag wherever ReadElement leaves the reader.
                        rootElement.ReadElement(r);

                        // A self-closing root has no end tag, so one Read moves past it. Otherwise
                        // the element first gets a chance to consume its own children. Only when
                        // that returns false does this code step off the start tag and read the
                        // children generically, and ReadChildren also consumes the matching end
                        // tag.
                        if (isEmptyElement)
                            r.Read();
                        else if (!rootElement.ReadChildren(r))
                        {
                            r.Read();
                            rootElement.SetChildren(ReadChildren(r, rootElement));
                        }

                        result.Add(rootElement);
                        break;
                    default:
                        result.Add(ReadNode(r, null));
                        break;
                }
            }
        }

        /// <summary>
        /// 子を処理する
        /// </summary>
        /// <param name="r">読み込み元</param>
        /// <param name="parent">親要素</param>
        /// <returns>子ノードの一覧</returns>
        private List<INode> ReadChildren(XmlReader r, IElement parent)
        {
            var result = new List<INode>();

            while (true)
            {
                switch (r.NodeType)
                {
                    // Reaching the end of input inside an element means the parent's end tag never
                    // came; this is reported as ArgumentException.
                    case XmlNodeType.None:
                        throw new ArgumentException();
                    case XmlNodeType.EndElement:
                        // Consumes the parent's end tag so the caller resumes at the following
                        // sibling.
                        r.Read();
                        return result;
                    default:
                        result.Add(ReadNode(r, parent));
                        break;
                }
            }
        }

        /// <summary>
        /// ノードを読む
        /// </summary>
        /// <param name="r">読み込み元</param>
        /// <param name="parent">親要素</param>
        /// <returns>読み込んだノード</returns>
        private INode ReadNode(XmlReader r, IElement parent)
        {
            if (r.NodeType == XmlNodeType.Element)
            {
                // 要素名
                var localName = r.LocalName;
                var namespaceURI = r.NamespaceURI;

                // 直ちにElement要素が閉じるか
                var isEmptyElement = r.IsEmptyElement;

                IElement2 result;

                // 分析している位置のタグがオプション辞書に登録されているなら、オプションに登録されたIElementを使う
                CustomOption customOption;
                // customOptionsDic is non-null only during Parse. The RefferenceName built here
                // compares by reference against the reader's atomized LocalName and NamespaceURI.
                if (customOptionsDic != null
                    && customOptionsDic.TryGetValue(new RefferenceName(localName, namespaceURI), out customOption))
                {
                    // The option's factory receives this editor and the parent, and it decides
                    // which element class is built for this tag.
                    result = customOption.Factory(this, parent);
                }
                else
                {
                    result = new ElementNode(parent);
                }

                // 読み込む
                result.ReadElement(r);

                // Follows the same child-reading protocol as ReadRoot. Self-closing elements take
                // one Read; other elements may read their own children, and otherwise fall back to
                // ReadChildren, which also consumes the end tag.
                if (isEmptyElement)
                    r.Read();
                else if (!result.ReadChildren(r))
                {
                    r.Read();
                    result.SetChildren(ReadChildren(r, result));
                }

                return result;
            }
            else
            {
                // Every non-element node reaching this branch, such as text, whitespace or a
                // comment, is captured from the reader's current position as an OtherNode before
                // the reader advances.
                var node = new OtherNode(r);
                r.Read();
                return node;
            }
        }

        /// <summary>
        /// XMLを保存する
        /// </summary>
        /// <param name="outfile">出力先ファイル名。null のときは読み込んだファイル</param>
        public void Update(string outfile = null)
        {
            // With Indent off, no indentation is added, so the whitespace nodes that Parse
            // preserved are written back as they were read.
            var writerSetting = new XmlWriterSettings()
            {
                Indent = false,
                Encoding = System.Text.Encoding.UTF8
            };

            if (outfile == null)
                outfile = filePath;

            // 上書き用に一時ファイルを作る
            var tmpPath = outfile + ".tmp";
            // The tree is written in full to outfile plus ".tmp" (for example, data.xml becomes
            // data.xml.tmp). The target is replaced only after the writer is disposed.
            // FileMode.Create truncates any leftover temporary file.
            using (var outputStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write))
                using (var w = XmlWriter.Create(outputStream, writerSetting))
                {
                    // Passing true writes standalone="yes" in the XML declaration.
                    // System.Text.Encoding.UTF8 also makes the writer emit a byte-order mark.
                    w.WriteStartDocument(true);
                    // Each root-level node writes itself and its subtree; an ElementNode flagged
                    // as removed writes nothing.
                    foreach (var child in rootNodes)
                        child.Write(w);
                    w.WriteEndDocument();
                }

            // 上書き
            if (File.Exists(outfile))
                File.Delete(outfile);
            // File.Move fails if the target exists, which is why it is deleted first. If outfile
            // did not exist, the temporary file is simply renamed.
            File.Move(tmpPath, outfile);
        }

        /// <summary>
        /// 全ての要素を順番に処理する
        /// </summary>
        /// <param name="action">要素を処理する処理</param>
        public void ForEachElement(Action<IElement> action)
        {
            ForEachElement(rootNodes, action);
        }

        /// <summary>
        /// 全ての要素を順番に処理する
        /// </summary>
        /// <param name="nodes">ノードの一覧</param>
        /// <param name="action">要素を処理する処理</param>
        private void ForEachElement(IEnumerable<INode> nodes, Action<IElement> action)
        {
            // Pre-order walk: a parent's action runs before its children's. Non-element nodes are
            // skipped.
            foreach (var node in nodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    IElement elem = (IElement)node;
                    action(elem);
                    ForEachElement(elem.Children, action);
                }
            }
        }

        /// <summary>
        /// 全ての要素を逆順に処理する
        /// </summary>
        /// <param name="action">要素を処理する処理</param>
        public void ForEachElementReverse(Action<IElement> action)
        {
            ForEachElementReverse(rootNodes, action);
        }

        /// <summary>
        /// 全ての要素を逆順に処理する
        /// </summary>
        /// <param name="nodes">ノードの一覧</param>
        /// <param name="action">要素を処理する処理</param>
        private void ForEachElementReverse(IEnumerable<INode> nodes, Action<IElement> action)
        {
            // Visits siblings from last to first and children before their parent, which is
            // exactly the reverse of ForEachElement's order. For A with children B and C, the
            // order is C, B, A.
            foreach (var node in nodes.Reverse())
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    IElement elem = (IElement)node;
                    ForEachElementReverse(elem.Children, action);
                    action(elem);
                }
            }
        }

        /// <summary>
        /// 指定した名前空間に属する、最初に見つかった要素を返す。
        /// </summary>
        /// <param name="localName">要素のローカル名</param>
        /// <param name="namespaceURI">要素の名前空間</param>
        /// <returns>見つかった要素。見つからなかった場合は null</returns>
        public IElement GetFirstElementByName(string localName, string namespaceURI)
        {
            // Uses the IElement overload of ElementEquals, which matches both the local name and
            // the namespace by string equality.
            return FindFirstElement(rootNodes, elem => elem.ElementEquals(localName, namespaceURI));
        }

        /// <summary>
        /// 最初に見つかった要素を返す。
        /// </summary>
        /// <param name="match">検索要素の条件</param>
        /// <returns>見つかった要素。見つからなかった場合は null</returns>
        public IElement FindFirstElement(Func<IElement, bool> match)
        {
            return FindFirstElement(rootNodes, match);
        }

        /// <summary>
        /// 最初に見つかった要素を返す。
        /// </summary>
        /// <param name="nodes">ノードの一覧</param>
        /// <param name="match">検索要素の条件</param>
        /// <returns>見つかった要素。見つからなかった場合は null</returns>
        private IElement FindFirstElement(IEnumerable<INode> nodes, Func<IElement, bool> match)
        {
            foreach (var node in nodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    IElement elem = (IElement)node;
                    if (match(elem))
                        return elem;
                    // Depth-first in document order: an element is tested before its descendants,
                    // and they are searched before its later siblings. The first match in document
                    // order therefore wins.
                    if ((elem = FindFirstElement(elem.Children, match)) != null)
                        return elem;
                }
            }
            return null;
        }

        /// <summary>
        /// 指定した名前空間に属する、要素を返す。
        /// </summary>
        /// <param name="localName">要素のローカル名</param>
        /// <param name="namespaceURI">要素の名前空間</param>
        /// <returns>見つかった要素の一覧</returns>
        public List<IElement> GetElementsByName(string localName, string namespaceURI)
        {
            var result = new List<IElement>();
            FindElements(rootNodes, elem => elem.ElementEquals(localName, namespaceURI), result);
            return result;
        }

        /// <summary>
        /// 要素を返す。
        /// </summary>
        /// <param name="match">検索要素の条件</param>
        /// <returns>見つかった要素の一覧</returns>
        public List<IElement> FindElements(Func<IElement, bool> match)
        {
            var result = new List<IElement>();
            FindElements(rootNodes, match, result);
            return result;
        }

        /// <summary>
        /// 要素を返す。
        /// </summary>
        /// <param name="nodes">ノードの一覧</param>
        /// <param name="match">検索要素の条件</param>
        /// <param name="result">見つかった要素</param>
        private void FindElements(IEnumerable<INode> nodes, Func<IElement, bool> match, List<IElement> result)
        {
            foreach (var node in nodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    IElement elem = (IElement)node;
                    if (match(elem))
                        result.Add(elem);
                    // Collects matches in document order. A matching element's descendants are
                    // still searched, so nested matches are all included.
                    FindElements(elem.Children, match, result);
                }
            }
        }
    }
}
