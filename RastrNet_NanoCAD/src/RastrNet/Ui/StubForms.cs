using System.Collections;
using System.Windows.Forms;

namespace RastrNet.Ui
{
    /// <summary>
    /// Placeholder forms opened by Kad_param, Kad_clean_param, the region pick and the login
    /// (one file for both plugins).
    /// </summary>
    public class FrmParameterStub : Form
    {
        public FrmParameterStub() { Text = "ЗАГЛУШКА: параметры"; }
    }

    public class FrmCleanParametrStub : Form
    {
        public FrmCleanParametrStub() { Text = "ЗАГЛУШКА: очистка параметров"; }
    }

    /// <summary>
    /// Lists the rasters of a region pick: the nanoCAD plugin passes GroupEntry items, the AutoCAD plugin
    /// RasterGroupItem items.
    /// </summary>
    public class FrmSelectStub : Form
    {
        public FrmSelectStub(IEnumerable items)
        {
            Text = "ЗАГЛУШКА: выбор группы";
            var list = new ListBox { Dock = DockStyle.Fill };
            foreach (object item in items) list.Items.Add(item);
            Controls.Add(list);
        }
    }

    public class FrmLoginStub : FrmLogin { }
}
