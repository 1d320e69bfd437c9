/*
 * Defines the enums for an image format's support category and for an OpenXML file's lock,
 * extract, load or error state.
 */
using System.Threading;

using System.IO;

namespace OptiOpenXML
{
    // フォーマットのサポート状態
    enum FormatSupport
    {
        ImageMagick,
        DotNet,
        NoSupport
    }
}

namespace OptiOpenXML.OXMLFile
{
    // Openxml File 読み込み＆変換状態
    internal enum OXFState
    {
        Lock,
        Extract,
        Load,
        Error
    }
}
