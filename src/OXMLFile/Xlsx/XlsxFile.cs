/*
 * Loads an unpacked spreadsheet package and drives its optimization and saving. Loading runs in a
 * fixed order. Styles come first, so the per-cell-format border flags exist before worksheets are
 * built with them. Then come the workbook, worksheets and drawings, with worksheets and drawings
 * added to the shared file dictionary that the theme, VML, chart and diagram loaders also receive.
 * OptimizeSetup registers the progress sections that OptimizeInner's passes later report to, and
 * SaveAs saves workbook edits before the whole package is written.
 */
#region << プログラム用Usingディレクティブ
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Reflection;
using System.IO.Compression;
using XMLEditor;
using Zip = SevenZip;

#endregion

namespace OptiOpenXML.OXMLFile.Xlsx
{
	internal class XlsxFile : OpenXMLFile
	{
		#region << プライベートフィールド >>
		/// <summary>
		/// Records exceptions thrown inside the parallel optimization loops before they are
		/// rethrown.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private const string SpreadsheetMlMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		private WorkbookFile workbook;
		private List<WorksheetFile> worksheets;
		private List<XlsxDrawingFile> drawings;
		/// <summary>
		/// Holds one bit per cellXfs entry, true when that cell format resolves to a visible
		/// border. It stays null when styles.xml is absent or lacks borders, cellStyleXfs or
		/// cellXfs, and each worksheet then receives that null.
		/// </summary>
		private BitArray borderdCellXfs;
		#endregion

		#region << コンストラクタ >>
		/// <summary>
		/// コンストラクタです。
		/// </summary>
		public XlsxFile(string filename) : base(filename, "xl") { }
		#endregion

		#region << 関数 >>
		protected override void LoadXmlRelsFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
		{
			LoadRootRels(xmlRelsDic);
			LoadStyleFile();
			LoadWorkbookFile();
			LoadWorksheetFile(xmlRelsDic);
			LoadDrawingFiles(xmlRelsDic);
			LoadThemeFiles(xmlRelsDic);
			LoadVmlDrawingFiles(xmlRelsDic);
			LoadChartFiles(xmlRelsDic);
			LoadDiagramFiles(xmlRelsDic);
		}
		/// <summary>
		/// The workbook is kept in its own field rather than in the shared dictionary, because
		/// OptimizeInner reads its relationships and SaveAs saves it directly.
		/// </summary>
		private void LoadWorkbookFile()
		{
			//ファイルのロード
			string filename = Path.Combine(docBasePath, @"workbook.xml");
			string relsFilename = Path.Combine(docBasePath, @"_rels/workbook.xml.rels");
			workbook = new WorkbookFile(this, filename, relsFilename);
			workbook.Parse();
		}
		/// <summary>
		/// Resolves border flags through three tables. Each border gets a flag from HasBorder. Each
		/// cell style xf with applyBorder present and not "0" copies the flag of its borderId. Each
		/// cell xf either checks its own borderId when applyBorder is set, or else inherits from
		/// the cell style at xfId. For example, an entry with no applyBorder and xfId="1" takes
		/// cellStyleBordered[1], while one with applyBorder="1" and borderId="2" takes the result
		/// for borders[2].
		/// </summary>
		private void LoadStyleFile()
		{
			string filename = Path.Combine(docBasePath, @"styles.xml");
			if (!File.Exists(filename))
			{
				return;
			}
			DocumentEditor editor = new DocumentEditor(filename);
			editor.Parse();

			List<IElement> borders = editor.GetFirstElementByName("borders", SpreadsheetMlMain)?.GetChildren("border", SpreadsheetMlMain);
			List<IElement> cellStyleXfs = editor.GetFirstElementByName("cellStyleXfs", SpreadsheetMlMain)?.GetChildren("xf", SpreadsheetMlMain);
			List<IElement> cellXfs = editor.GetFirstElementByName("cellXfs", SpreadsheetMlMain)?.GetChildren("xf", SpreadsheetMlMain);
			if (borders == null || cellStyleXfs == null || cellXfs == null)
			{
				return;
			}

			BitArray bordered = new BitArray(borders.Count);
			for (int i = 0; i < borders.Count; ++i)
			{
				bordered[i] = HasBorder(borders[i]);
			}

			// Entries whose applyBorder is missing or "0", or that lack borderId, keep the default
			// false.
			BitArray cellStyleBordered = new BitArray(cellStyleXfs.Count);
			for (int i = 0; i < cellStyleXfs.Count; ++i)
			{
				string applyBorder = cellStyleXfs[i].GetAttribute("applyBorder");
				if (applyBorder != null && applyBorder != "0")
				{
					string borderId = cellStyleXfs[i].GetAttribute("borderId");
					if (borderId != null)
					{
						cellStyleBordered[i] = bordered[int.Parse(borderId)];
					}
				}
			}

			borderdCellXfs = new BitArray(cellXfs.Count);
			for (int i = 0; i < cellXfs.Count; ++i)
			{
				string applyBorder = cellXfs[i].GetAttribute("applyBorder");
				if (applyBorder != null && applyBorder != "0")
				{
					string borderId = cellXfs[i].GetAttribute("borderId");
					if (borderId != null)
					{
						borderdCellXfs[i] = HasBorder(borders[int.Parse(borderId)]);
					}
				}
				else
				{
					// Without applyBorder the format inherits from the cell style at xfId, so
					// cellStyleBordered must be filled first; a missing xfId is the default 0.
					string xfId = cellXfs[i].GetAttribute("xfId") ?? "0";
					borderdCellXfs[i] = cellStyleBordered[int.Parse(xfId)];
				}
			}
		}

		/// <summary>
		/// Returns true when any of left, right, top or bottom has a style other than "none". A
		/// diagonal style counts only if the border element's diagonalDown or diagonalUp is present
		/// and not "0". A missing side element or style attribute counts as no border on that side.
		/// </summary>
		private bool HasBorder(IElement borderElement)
		{
			string left = borderElement.First("left", SpreadsheetMlMain)?.GetAttribute("style");
			if (left != null && left != "none")
			{
				return true;
			}
			string right = borderElement.First("right", SpreadsheetMlMain)?.GetAttribute("style");
			if (right != null && right != "none")
			{
				return true;
			}
			string top = borderElement.First("top", SpreadsheetMlMain)?.GetAttribute("style");
			if (top != null && top != "none")
			{
				return true;
			}
			string bottom = borderElement.First("bottom", SpreadsheetMlMain)?.GetAttribute("style");
			if (bottom != null && bottom != "none")
			{
				return true;
			}
			string diagonal = borderElement.First("diagonal", SpreadsheetMlMain)?.GetAttribute("style");
			if (diagonal != null && diagonal != "none")
			{
				string diagonalDown = borderElement.GetAttribute("diagonalDown");
				if (diagonalDown != null && diagonalDown != "0")
				{
					return true;
				}
				string diagonalUp = borderElement.GetAttribute("diagonalUp");
				if (diagonalUp != null && diagonalUp != "0")
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Takes every file in the worksheets folder under docBasePath named sheet*.xml and pairs
		/// it with _rels/&lt;name&gt;.rels in the same folder. Each one is added to both the shared
		/// dictionary and the worksheet list. Without the folder the list stays empty, so
		/// OptimizeWorksheet has nothing to process.
		/// </summary>
		private void LoadWorksheetFile(Dictionary<string, XmlRelsFile> xmlRelsDic)
		{
			//ファイルのロード
			this.worksheets = new List<WorksheetFile>();
			string worksheetPath = Path.Combine(docBasePath, @"worksheets");
			if (!Directory.Exists(worksheetPath))
			{
				return;
			}
			foreach (string file in Directory.GetFiles(worksheetPath))
			{
				string fileName = Path.GetFileName(file);
				if (fileName.StartsWith("sheet") &&
					fileName.EndsWith(".xml"))
				{
					//ワークシートファイルパス
					string worksheetFilename = Path.Combine(worksheetPath, fileName);

					//リレーションファイルのパス
					string worksheetRelsFilename = Path.Combine(worksheetPath, @"_rels", fileName + ".rels");

					//ワークシートのオブジェクト作成
					WorksheetFile worksheet = new WorksheetFile(this, worksheetFilename, worksheetRelsFilename, borderdCellXfs);

					//ワークシートをxmlリレーションファイルのディクショナリに追加
					xmlRelsDic.Add(worksheetFilename, worksheet);

					//ワークシートのリストに追加
					worksheets.Add(worksheet);
				}
			}
		}
		/// <summary>
		/// Uses the same scan as LoadWorksheetFile, here for drawing*.xml files in the drawings
		/// folder. The list is created even when the folder is missing.
		/// </summary>
		private void LoadDrawingFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
		{
			this.drawings = new List<XlsxDrawingFile>();
			string drawingPath = Path.Combine(docBasePath, @"drawings");
			if (!Directory.Exists(drawingPath))
			{
				return;
			}
			foreach (string file in Directory.GetFiles(drawingPath))
			{
				string fileName = Path.GetFileName(file);
				if (fileName.StartsWith("drawing") &&
					fileName.EndsWith(".xml"))
				{
					//描画ファイルパス
					string drawingFilename = Path.Combine(drawingPath, fileName);

					//リレーションファイルのパス
					string drawingRelsFilename = Path.Combine(drawingPath, @"_rels", fileName + ".rels");

					//描画のオブジェクト作成
					XlsxDrawingFile drawing = new XlsxDrawingFile(this, drawingFilename, drawingRelsFilename);

					//描画をxmlリレーションファイルのディクショナリに追加
					xmlRelsDic.Add(drawingFilename, drawing);

					//描画のリストに追加
					drawings.Add(drawing);
				}
			}
		}

		/// <summary>
		/// Sections are registered under the same option checks that OptimizeWorksheet and
		/// OptimizeShapes use, so progress reported there has a matching section. The Write section
		/// is registered unconditionally.
		/// </summary>
		protected override void OptimizeSetup(OptiOptions options, ParallelOptions op, L2ProgressCallback callback)
		{
			if (WorksheetFile.IsOptimizeWorksheetOption(options))
			{
				callback.L2.RegisterSubProgress("Worksheet", 100);
			}
			if (XlsxDrawingFile.IsOptimizeDrawingOption(options))
			{
				callback.L2.RegisterSubProgress("Shapes", 100);
			}
			callback.L2.RegisterSubProgress("Write", 3000);
		}

		/// <summary>
		/// Runs the passes in a fixed order. Between OLE conversion and the worksheet pass, each
		/// calcChain part is deleted from the package and its relationship is removed from the
		/// workbook.
		/// </summary>
		protected override void OptimizeInner(OptiOptions options, ParallelOptions op, L2ProgressCallback callback)
		{
			OptimizeRemoveEditSrc(options, op, callback);
			OptimizeOLEToImage(options, op, callback);
			//計算チェーンファイルの削除
			foreach (var relation in workbook.Relationships.Values)
			{
				// The calculation chain is found by its exact relationship type. Its Target is
				// resolved against docBasePath to locate the file.
				if (relation.Type == @"http://schemas.openxmlformats.org/officeDocument/2006/relationships/calcChain")
				{
					RemoveInternalFile(Path.Combine(docBasePath, relation.Target));
					relation.Remove();
				}
			}

			OptimizeWorksheet(options, op, callback);
			OptimizeShapes(options, op, callback);
			OptimizeRemoveNoReferredFile(options, op, callback);
			OptimizeMediaFiles(options, op, callback);
		}

		private void OptimizeWorksheet(OptiOptions options, ParallelOptions op, L2ProgressCallback callback)
		{
			op.CancellationToken.ThrowIfCancellationRequested();
			if (WorksheetFile.IsOptimizeWorksheetOption(options))
			{
				callback.L2.NotifyProgress("Worksheet", "ワークシートを最適化中...", 1, 0);
				ParallelUtils.ForEachEx(this.worksheets, op, (ws, loopState) =>
				 {
					 try
					 {
						 ws.OptimizeWorksheet(options, op);
					 }
					 catch (Exception ex)
					 {
						 log.Error(ex);
						 throw;
					 }
				 });
				callback.L2.CompleteProgress("Worksheet", "ワークシートを最適化中...");
			}
		}
		private void OptimizeShapes(OptiOptions options, ParallelOptions op, L2ProgressCallback callback)
		{
			op.CancellationToken.ThrowIfCancellationRequested();
			if (XlsxDrawingFile.IsOptimizeDrawingOption(options))
			{
				callback.L2.NotifyProgress("Shapes", "オートシェイプを最適化中...", 1, 0);
				ParallelUtils.ForEachEx(this.drawings, op, (dr, loopState) =>
				 {
					 try
					 {
						 dr.OptimizeDrawing(options, op);
					 }
					 catch (Exception ex)
					 {
						 log.Error(ex);
						 throw;
					 }
				 });
				callback.L2.CompleteProgress("Shapes", "オートシェイプを最適化中...");
			}
		}

		/// <summary>
		/// The read-only settings are applied before workbook.SaveIfEdit, since
		/// SetReadOnlyRecommended changes the workbook. The workbook is then saved, the package is
		/// written to a temporary copy, and finally it is written to filename.
		/// </summary>
		public override void SaveAs(string filename, OutputFileParam param, ProgressCallback callback, ParallelOptions op)
		{
			if (param.readOnlyRecommended)
			{
				SetDocSecurity(2);
				SetReadOnlyRecommended();
			}

			workbook.SaveIfEdit();
			SaveToTemp(op);
			SaveTo(filename, param, callback);
		}
		private void SetReadOnlyRecommended()
		{
			workbook.SetReadOnlyRecommended();
		}
		#endregion
	}
}
