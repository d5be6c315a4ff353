/*
 * Shows survey readings as a scrollable grid of right-aligned labels: a bold header row, then one
 * row per reading. Each column is a pair of header text and a function that turns a reading item
 * into its cell text. The subclasses only choose those columns: depth first, then the channels of
 * one probe pair with their sum, or the two runs shown by the SPIR and TREX tables.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Item = Brain.tpBrowseReadings.TestReadViewItem;

namespace Brain
{
    /// <summary>
    /// Tabella letture: riga di intestazione e una riga per profondità, una colonna per (titolo, valore).
    /// </summary>
    public class InclinometricReadTable : ScrollView
    {
        /// <summary>
        /// The grid is filled column by column, with the header in row 0 and item r in row r+1.
        /// With three items and four columns it holds 4 × 4 labels; null items give only the header
        /// row.
        /// </summary>
        protected InclinometricReadTable(List<Item> items, params (string, Func<Item, string>)[] cols)
        {
            Grid g = new Grid { ColumnSpacing = 2, RowSpacing = 1, Padding = 5 };
            for (int c = 0; c < cols.Length; c++)
            {
                g.Children.Add(new Label { Text = cols[c].Item1, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.End }, c, 0);
                for (int r = 0; items != null && r < items.Count; r++)
                    g.Children.Add(new Label { Text = cols[c].Item2(items[r]), HorizontalTextAlignment = TextAlignment.End }, c, r + 1);
            }
            Content = g;
        }
        /// <summary>
        /// A property rather than a field, so each table that is built looks up the header text
        /// anew through TranslateExtension.
        /// </summary>
        protected static (string, Func<Item, string>) Depth => (new TranslateExtension().MyGetString("txtDepth"), x => x.sDepth);
        protected static string T(string key) => new TranslateExtension().MyGetString(key);
    }
    public class InclinometricReadTable_C1 : InclinometricReadTable { public InclinometricReadTable_C1(List<Item> items) : base(items, Depth, ("C1", x => x.sA1)) { } }
    /// <summary>
    /// The C2 column shows the item's A3 value, and C1+C2 shows its A1+A3 sum.
    /// </summary>
    public class InclinometricReadTable_C2 : InclinometricReadTable { public InclinometricReadTable_C2(List<Item> items) : base(items, Depth, ("C2", x => x.sA3), ("C1+C2", x => x.sCA1A3)) { } }
    public class InclinometricReadTable_A1A3 : InclinometricReadTable { public InclinometricReadTable_A1A3(List<Item> items) : base(items, Depth, ("A1", x => x.sA1), ("A3", x => x.sA3), ("A1+A3", x => x.sCA1A3)) { } }
    public class InclinometricReadTable_B1B3 : InclinometricReadTable { public InclinometricReadTable_B1B3(List<Item> items) : base(items, Depth, ("B1", x => x.sB1), ("B3", x => x.sB3), ("B1+B3", x => x.sCB1B3)) { } }
    public class InclinometricReadTable_A2A4 : InclinometricReadTable { public InclinometricReadTable_A2A4(List<Item> items) : base(items, Depth, ("A2", x => x.sA2), ("A4", x => x.sA4), ("A2+A4", x => x.sCA2A4)) { } }
    public class InclinometricReadTable_B2B4 : InclinometricReadTable { public InclinometricReadTable_B2B4(List<Item> items) : base(items, Depth, ("B2", x => x.sB2), ("B4", x => x.sB4), ("B2+B4", x => x.sCB2B4)) { } }
    public class InclinometricReadTable_SPIR : InclinometricReadTable { public InclinometricReadTable_SPIR(List<Item> items) : base(items, Depth, (T("runSPIRALOMETRIC_DOWN"), x => x.sA1), (T("runSPIRALOMETRIC_UP"), x => x.sA2)) { } }
    /// <summary>
    /// Both the SPIR and TREX tables read A1 and A2, but TREX puts its up run under A1 where SPIR
    /// puts its down run.
    /// </summary>
    public class InclinometricReadTable_TREX : InclinometricReadTable { public InclinometricReadTable_TREX(List<Item> items) : base(items, Depth, (T("runTREX_UP"), x => x.sA1), (T("runTREX_DOWN"), x => x.sA2)) { } }
}
