using System.Xml;

namespace XMLEditor
{
    /// <summary>
    /// ルート要素
    /// </summary>
    internal class RootElement : AbstractChildrenElement
    {
        private readonly DocumentEditor document;

        public RootElement(DocumentEditor document)
        {
            this.document = document;
        }

        public override DocumentEditor Document => document;

        public override IElement Parent => null;

        public override bool IsRemove { get; set; }

        public override bool IsRemoveNested => IsRemove;

        /// <summary>
        /// 開始タグ、ドキュメントの全ての名前空間、子ノード、終了タグを書き出す
        /// </summary>
        public override void Write(XmlWriter w)
        {
            if (IsRemove)
                return;
            WriteStartElementAndAttributes(w);
            foreach (INode node in children)
                node.Write(w);
            w.WriteEndElement();
        }
    }
}
