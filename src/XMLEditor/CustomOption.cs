/*
 * Bundles the local name and namespace URI to match with a factory that builds the element object
 * from the document editor and the parent element. All three are set once in the constructor and
 * are read-only.
 */
using System;

namespace XMLEditor
{
    /// <summary>
    /// 指定した名前の要素を、ファクトリが作る要素で読み込ませるオプション
    /// </summary>
    public class CustomOption
    {
        public readonly string localName;
        public readonly string namespaceURI;
        /// <summary>(ドキュメント, 親要素) から要素を作る</summary>
        public readonly Func<DocumentEditor, IElement, IElement2> Factory;

        public CustomOption(string localName, string namespaceURI, Func<DocumentEditor, IElement, IElement2> factory)
        {
            this.localName = localName;
            this.namespaceURI = namespaceURI;
            Factory = factory;
        }
    }
}
