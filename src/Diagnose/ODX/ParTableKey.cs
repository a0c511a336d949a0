/*
 * Parameter kinds that point into tables: a table key naming a table and one of its rows, and a
 * table struct naming such a key. Each swaps its XML id references for the resolved objects in
 * buildRefs and reports failures as warnings.
 */
using bravelia.Helpers;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [XmlType("TABLE-KEY")]
    [TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public sealed class ParTableKey : ParIdBase, IBuildReferences // MULTIPLEXER_ID
    {
        [XmlElement("TABLE-REF"), Browsable(false)]
        public IdRef TABLE_REF { get; set; }

        [XmlElement("TABLE-ROW-REF"), Browsable(false)]
        public IdRef TABLE_ROW_REF { get; set; }

        [XmlIgnore]
        public Table TableRef { get; set; }

        [XmlIgnore]
        public TableRow TableRowRef { get; set; }

        /// <summary>
        /// Table and row are resolved independently, so a key may end with a table but no row; an
        /// absent reference is skipped without warning.
        /// </summary>
        public void buildRefs(ODXRoot odx)
        {
            TableRef = odx.getValue<Table>(TABLE_REF, true);
            if (TableRef == null && TABLE_REF != null)
                odx.onFailedRefMessage(this, TABLE_REF, MessageType.Warning);
            TableRowRef = odx.getValue<TableRow>(TABLE_ROW_REF, true);
            if (TableRowRef == null && TABLE_ROW_REF != null)
                odx.onFailedRefMessage(this, TABLE_ROW_REF, MessageType.Warning);
        }
    }

    [XmlType("TABLE-STRUCT")]
    [TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public sealed class ParTableStruct : ParBaseDef, IBuildReferences // ADDR_OFFSET_IS_IDENTCOL_IDENT_ADDR, PLAYLOAD_ITEM
    {
        [XmlElement("TABLE-KEY-REF"), Browsable(false)]
        public IdRef TABLE_KEY_REF { get; set; }

        [XmlIgnore]
        public ParTableKey TableKeyRef { get; set; }

        public void buildRefs(ODXRoot odx)
        {
            // Unlike the key, this warns whenever the lookup gives null, even when no
            // TABLE-KEY-REF was given.
            TableKeyRef = odx.getValue<ParTableKey>(TABLE_KEY_REF, true);
            if (TableKeyRef == null)
                odx.onFailedRefMessage(this, TABLE_KEY_REF, MessageType.Warning);
        }
    }
}
