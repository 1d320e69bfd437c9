/*
 * Stores the owning DocumentEditor passed in, since it has no parent to ask. With no ancestors,
 * its nested removal state is just its own IsRemove.
 */
namespace XMLEditor
{
    /// <summary>
    /// ルート要素。親を持たず、書き出すときにドキュメントの全ての名前空間を宣言する
    /// </summary>
    internal class RootElement : ElementNode
    {
        private readonly DocumentEditor document;

        public RootElement(DocumentEditor document)
            : base(null)
        {
            this.document = document;
        }

        public override DocumentEditor Document => document;

        public override bool IsRemoveNested => IsRemove;
    }
}
