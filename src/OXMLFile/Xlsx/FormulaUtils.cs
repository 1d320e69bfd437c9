/*
 * Rewrites spreadsheet formula text token by token. OptimizeFormula only drops spaces next to
 * operators and collapses whitespace runs. ToFormulaR1C1 also turns A1 references into R1C1 form
 * relative to a base cell. TransformFormula scans characters while tracking the start of the
 * current name token and one pending operator, then writes them through AddOp and AddToken. Quoted
 * and bracketed text is copied verbatim using SkipTo. ToR1C1 returns null for anything that is not
 * a reference, so AddToken then keeps the text unchanged.
 */
using System;
using System.Linq;
using System.Text;

namespace OptiOpenXML.OXMLFile.Xlsx
{
    internal class FormulaUtils
    {
        /// <summary>
        /// baseRow and baseCol are compared with 1-based row and column numbers: with base row 3, a
        /// reference to row 5 becomes R[2].
        /// </summary>
        public static String ToFormulaR1C1(int baseRow, int baseCol, String formula, out bool useOtherSheet)
        {
            return TransformFormula(formula, true, baseRow, baseCol, out useOtherSheet);
        }

        /// <summary>
        /// Example: "= A1 + 1" becomes "=A1+1", with no reference conversion.
        /// </summary>
        public static String OptimizeFormula(String formula)
        {
            bool tmp;
            return TransformFormula(formula, false, 0, 0, out tmp);
        }

        public static String TransformFormula(String formula, Boolean toR1C1, int baseRow, int baseCol, out bool useOtherSheet)
        {
            StringBuilder buff = new StringBuilder(formula.Length);
            useOtherSheet = false;

            char[] f = formula.ToCharArray();
            int i = 0;
            char op = '\0';
            // st holds Int32.MaxValue while no name token is open. op is '\0' when nothing is
            // pending, ' ' after a name character or a whitespace run, and otherwise holds an
            // operator not yet written.
            int st = Int32.MaxValue;

            while (i < f.Length)
            {
                switch (f[i])
                {
                    case '"':
                    case '\'':
                        {
                            // すでに進んだ分を出力
                            AddOp(buff, op);
                            // SkipTo returns the index after the closing quote. A doubled quote
                            // such as "a""b" ends one run and starts the next, and both are copied
                            // verbatim, so the text survives unchanged.
                            int end = SkipTo(f, i + 1, f[i]);
                            // 引用符の間を変換せずに出力
                            AddToken(buff, f, i, end, false, baseRow, baseCol);
                            // 次
                            op = '\0';
                            // An unterminated quote makes end equal the length, so the rest of the
                            // formula is copied as is and the loop ends.
                            i = end;
                        }
                        break;
                    case '[':
                        {
                            int end = SkipTo(f, i + 1, ']');
                            // A bracket right after a name, as in Table1[Col1], stays part of that
                            // token and is written with it.
                            if (st == Int32.MaxValue)
                            {
                                // すでに進んだ分を出力
                                AddOp(buff, op);
                                // 括弧の間を変換せずに出力
                                AddToken(buff, f, i, end, false, baseRow, baseCol);
                                // 次
                                op = '\0';
                            }
                            i = end;
                        }
                        break;
                    case '!':
                        // The text before '!' is a sheet name and is never converted. A pending '
                        // ' is dropped, so "Sheet1!A1" keeps only the reference after '!' for
                        // conversion.
                        useOtherSheet = true;
                        // opの前が' 'なら待つ
                        if (op != ' ') { AddOp(buff, op); }
                        // すでに進んだ分を出力
                        AddToken(buff, f, st, i, false, baseRow, baseCol);
                        st = Int32.MaxValue;
                        // opを次の文字にしておく
                        op = f[i];
                        i++;
                        break;
                    case '\r':
                    case '\n':
                    case '\t':
                    case ' ':
                        {
                            // すでに進んだ分を出力
                            AddToken(buff, f, st, i, toR1C1, baseRow, baseCol);
                            st = Int32.MaxValue;
                            if (op == '\0')
                            {
                                // 行演算子が空白だったことを記録しておく
                                op = ' ';
                            }
                        }
                        i++;
                        break;
                    case '&':
                    case '<':
                    case '=':
                    case '>':
                    case '(':
                    case ')':
                    case '+':
                    case '-':
                    case '*':
                    case '/':
                    case '^':
                    case ',':
                        // すでに進んだ分を出力
                        // opの前が' 'なら待つ
                        if (op != ' ') { AddOp(buff, op); }
                        // A token right before '(' is a function name, such as LOG10, never a cell.
                        AddToken(buff, f, st, i, toR1C1 && f[i] != '(', baseRow, baseCol);
                        st = Int32.MaxValue;
                        op = f[i];
                        i++;
                        break;
                    default:
                        // R1C1への変換対象候補
                        if (st == Int32.MaxValue)
                        {
                            // すでに進んだ分を出力
                            AddOp(buff, op);
                            st = i;
                        }
                        // Marks that a name character was seen, so a following operator does not
                        // write a stale op.
                        op = ' ';
                        i++;
                        break;
                }
            }
            // 最後の文を出力
            if (op != ' ')
            {
                AddOp(buff, op);
            }
            AddToken(buff, f, st, i, toR1C1, baseRow, baseCol);

            return buff.ToString();
        }

        /// <summary>
        /// Returns the index just after the first c at or after i, or f.Length if c never appears.
        /// </summary>
        public static int SkipTo(char[] f, int i, char c)
        {
            while (i < f.Length)
            {
                if (f[i] == c)
                {
                    return i + 1;
                }
                i++;
            }
            return i;
        }

        public static void AddOp(StringBuilder buff, char op)
        {
            if (op != '\0')
            {
                buff.Append(op);
            }
        }

        public static void AddToken(StringBuilder buff, char[] f, int st, int ed, bool toR1C1, int baseRow, int baseCol)
        {
            // The Int32.MaxValue sentinel for st makes this false, so calls made with no open
            // token write nothing.
            if (st < ed)
            {
                String cell = new string(f, st, ed - st);
                if (toR1C1)
                {
                    String r1c1 = ToR1C1(baseRow, baseCol, cell);
                    if (r1c1 != null)
                    {
                        buff.Append(r1c1);
                        return;
                    }
                }
                buff.Append(cell);
            }
        }

        /**
        * A1形式のセル名をR1C1形式に変換する
        * 不正形式は、nullを返す
        */
        public static String ToR1C1(int baseRow, int baseCol, String range)
        {
            if (range.Length == 0)
            {
                return null;
            }
            // Uppercasing lets lowercase references such as "b5" convert too.
            char[] f = range.ToUpper().ToCharArray();
            int i = 0;

            // ca holds a pending '$'. Before letters it marks the column absolute; after letters,
            // or before digits alone, it marks the row absolute.
            bool ca = false;//$がついていたか判定用

            bool leftC = false;
            int lc = 0;//左列
            bool leftR = false;
            int lr = 0;//左行
            bool rightC = false;
            int rc = 0;//右列
            bool rightR = false;
            int rr = 0;//右行

            StringBuilder buff;

            // 先頭の$を記録
            if (f[i] == '$')
            {
                ca = true;
                i++;
                if (i >= f.Length)
                {
                    return null;
                }
            }
            // 最初の列
            if (f[i] >= 'A' && f[i] <= 'Z')
            {
                leftC = ca;//$が付いているならleftCフラグを立てる
                ca = false;

                do
                {
                    // Letters are read as bijective base 26: "A" gives 1 and "AB" gives 1*26+2 =
                    // 28.
                    lc = lc * 26 + (f[i] - 'A') + 1;
                    i++;
                }
                // The loop stops once past the limit, before the number can overflow.
                while (i < f.Length && f[i] >= 'A' && f[i] <= 'Z' && lc <= 16384);
                // 16384 is the largest column number accepted.
                if (lc > 16384)
                {
                    // 最大列数を超えていたら不正
                    return null;
                }

                // 最初の列のに$が来ていたら次が$
                if (i < f.Length && f[i] == '$')
                {
                    ca = true;
                    i++;
                    if (i >= f.Length)
                    {
                        return null;
                    }
                }

            }
            if (i < f.Length && f[i] >= '0' && f[i] <= '9')
            {
                leftR = ca;
                ca = false;
                do
                {
                    lr = lr * 10 + (f[i] - '0');
                    i++;
                }
                while (i < f.Length && f[i] >= '0' && f[i] <= '9' && lr <= 1048576);
                // 1048576 is the largest row number this method accepts; the loop stops once past
                // it, before the number can overflow.
                if (lr > 1048576)
                {
                    // 最大行数を超えていたら不正
                    return null;
                }
            }
            // Neither letters nor digits were read, for example after a lone "$", so this is not a
            // reference.
            if (lr == 0 && lc == 0)
            {
                // 0表示は不正
                return null;
            }

            if (f.Length == i)
            {
                // 単一CELLならその参照文字を戻す
                if (lr == 0 || lc == 0)
                {
                    // 行指定or列指定が無ければ不正
                    return null;
                }

                buff = new StringBuilder(range.Length);
                buff.Append('R');
                // An absolute row is written as its number. Example: "$B$5" gives R5C2 for any
                // base cell.
                if (leftR)
                {
                    buff.Append(lr);
                }
                else
                {
                    // A relative row is written as an offset, and a zero offset is left out: with
                    // base row 3 and base column 2, "B5" gives R[2]C and "B3" gives RC.
                    int dr = lr - baseRow;
                    if (dr != 0)
                    {
                        buff.Append('[');
                        buff.Append(dr);
                        buff.Append(']');
                    }
                }
                buff.Append('C');
                if (leftC)
                {
                    buff.Append(lc);
                }
                else
                {
                    int dc = lc - baseCol;
                    if (dc != 0)
                    {
                        buff.Append('[');
                        buff.Append(dc);
                        buff.Append(']');
                    }
                }
                return buff.ToString();
            }
            else if (f[i] != ':')
            {
                // セル範囲の間がコロンでないのはダメ
                return null;
            }
            else
            {
                i++;

                if (i >= f.Length)
                {
                    // 終端がコロンで終わっていたら不正
                    return null;
                }

                // ここから、右辺
                if (f[i] == '$')
                {
                    ca = true;
                    i++;
                    if (i >= f.Length)
                    {
                        return null;
                    }
                }
                if (f[i] >= 'A' && f[i] <= 'Z')
                {
                    rightC = ca;
                    ca = false;
                    do
                    {
                        rc = rc * 26 + (f[i] - 'A') + 1;
                        i++;
                    }
                    while (i < f.Length && f[i] >= 'A' && f[i] <= 'Z' && rc <= 16384);
                    if (rc > 16384)
                    {
                        // 最大列数を超えていたら不正
                        return null;
                    }

                    if (i < f.Length && f[i] == '$')
                    {
                        ca = true;
                        i++;
                        if (i >= f.Length)
                        {
                            return null;
                        }
                    }
                }
                if (i < f.Length && f[i] >= '0' && f[i] <= '9')
                {
                    rightR = ca;
                    ca = false;
                    do
                    {
                        rr = rr * 10 + (f[i] - '0');
                        i++;
                    }
                    while (i < f.Length && f[i] >= '0' && f[i] <= '9' && rr <= 1048576);
                    if (rr > 1048576)
                    {
                        // 最大行数を超えていたら不正
                        return null;
                    }
                }
                if (rr == 0 && rc == 0)
                {
                    // 0表示は不正
                    return null;
                }
                if (f.Length > i)
                {
                    // いらないものが付いていたら不正
                    return null;
                }

                buff = new StringBuilder(range.Length);
                // A missing row or column is left out, so whole columns and rows work: with base
                // column 2, "A:B" gives "C[-1]:C"; with base row 3, "1:3" gives "R[-2]:R".
                if (lr > 0)
                {
                    buff.Append('R');
                    if (leftR)
                    {
                        buff.Append(lr);
                    }
                    else
                    {
                        int dr = lr - baseRow;
                        if (dr != 0)
                        {
                            buff.Append('[');
                            buff.Append(dr);
                            buff.Append(']');
                        }
                    }
                }
                if (lc > 0)
                {
                    buff.Append('C');
                    if (leftC)
                    {
                        buff.Append(lc);
                    }
                    else
                    {
                        int dc = lc - baseCol;
                        if (dc != 0)
                        {
                            buff.Append('[');
                            buff.Append(dc);
                            buff.Append(']');
                        }
                    }
                }
                // When both ends match in value and in absoluteness, only one end is written, so
                // "A1:A1" comes out like "A1".
                if (lr != rr || leftR != rightR || lc != rc || leftC != rightC)
                {
                    // 左右セルが異なる場合

                    // 範囲は:コロンで指定
                    buff.Append(':');

                    if (rr > 0)
                    {
                        buff.Append('R');
                        if (rightR)
                        {
                            buff.Append(rr);
                        }
                        else
                        {
                            int dr = rr - baseRow;
                            if (dr != 0)
                            {
                                buff.Append('[');
                                buff.Append(dr);
                                buff.Append(']');
                            }
                        }
                    }
                    if (rc > 0)
                    {
                        buff.Append('C');
                        if (rightC)
                        {
                            buff.Append(rc);
                        }
                        else
                        {
                            int dc = rc - baseCol;
                            if (dc != 0)
                            {
                                buff.Append('[');
                                buff.Append(dc);
                                buff.Append(']');
                            }
                        }
                    }
                }
                return buff.ToString();
            }
        }
    }
}
