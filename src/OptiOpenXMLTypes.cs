using System;

namespace OptiOpenXML
{
    /// <summary>
    /// Bit flags combined with OR; values mirror the shell link path-query flags.
    /// </summary>
    [Flags]
    public enum SLGP_FLAGS : uint
    {
        SHORTPATH = 1,
        UNCPRIORITY = 2,
        RAWPATH = 4,
    }

    /// <summary>
    /// Bit flags for shell link resolution; combine with OR.
    /// </summary>
    [Flags]
    public enum SLR_FLAGS : uint
    {
        NO_UI = 0x0001,
        ANY_MATCH = 0x0002,
        UPDATE = 0x0004,
        NOUPDATE = 0x0008,
        NOSEARCH = 0x0010,
        NOTRACK = 0x0020,
        NOLINKINFO = 0x0040,
        INVOKE_MSI = 0x0080,
        /// <summary>
        /// Includes the NO_UI bit (0x0001) as well as 0x0100.
        /// </summary>
        UI_WITH_MSG_PUMP = 0x0101
    }

    //  オプティマイズ 処理状態
    public enum OptimizeState
    {
        Init,         // 初期化OK
        Preparing,    // 準備中
        Prepared,     // 準備OK
        Running,      // 実行中
        Cancelling,   // 中断中
        End
    }

    /// <summary>
    /// OptimizeStart イベントハンドラです
    /// </summary>
    public delegate void StartEventHandler();

    /// <summary>
    /// OptimizeProgress イベントハンドラです
    /// </summary>
    /// <param name="text">表示テキスト</param>
    /// <param name="total">ファイル数</param>
    /// <param name="processed">処理済みのファイル数</param>
    public delegate void ProgressHandler(string text, int total, int processed);

    /// <summary>
    /// OptimizeError イベントハンドラです
    /// </summary>
    /// <param name="error">エラー内容</param>
    public delegate void ErrorHandler(string error);

    /// <summary>
    /// OptimizeConfirmRetry イベントハンドラです
    /// </summary>
    /// <param name="message">エラー内容</param>
    public delegate bool ConfirmRetryHandler(string message);

    /// <summary>
    /// OptimizeAbort イベントハンドラです
    /// </summary>
    public delegate void AbortEventHandler();


    /// <summary>
    /// OptimizeCancel イベントハンドラです
    /// </summary>
    public delegate void CancelEventHandler();

    /// <summary>
    /// OptimizeComplete イベントハンドラです
    /// </summary>
    public delegate void CompleteEventHandler();
}
