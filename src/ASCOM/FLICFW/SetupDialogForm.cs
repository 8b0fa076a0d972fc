using System;
using System.Windows.Forms;
using ASCOM.Utilities;

namespace ASCOM.FLICFW
{
    /// <summary>
    /// Picks the FLI filter wheel and names each of its slots with its focus offset. OK saves them
    /// in the profile where FilterWheel reads them; Cancel saves nothing.
    /// </summary>
    public partial class SetupDialogForm : Form
    {
        private FLI.FLICFW wheels = new FLI.FLICFW();

        public SetupDialogForm()
        {
            InitializeComponent();
            for (int i = 0; i < wheels.DeviceCount; i++)
            {
                wheelComboBox.Items.Add(wheels.Devices[i].Name);
            }
            using (Profile P = new Profile())
            {
                P.DeviceType = "FilterWheel";
                int index;
                int.TryParse(P.GetValue(FilterWheel.driverID, "DeviceIndex"), out index);
                if (index < wheelComboBox.Items.Count)
                    wheelComboBox.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Shows one row for each slot of the selected wheel, which is opened only to read its
        /// filter count.
        /// </summary>
        private void wheelComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            wheels.Open(wheelComboBox.SelectedIndex);
            int count = wheels.FilterCount;
            wheels.Close();

            filterGrid.Rows.Clear();
            using (Profile P = new Profile())
            {
                P.DeviceType = "FilterWheel";
                for (int i = 0; i < count; i++)
                {
                    filterGrid.Rows.Add(i, P.GetValue(FilterWheel.driverID, i.ToString(), FilterWheel.subkeyNames),
                                        P.GetValue(FilterWheel.driverID, i.ToString(), FilterWheel.subkeyOffsets));
                }
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            filterGrid.EndEdit();
            using (Profile P = new Profile())
            {
                P.DeviceType = "FilterWheel";
                if (wheelComboBox.SelectedIndex > -1)
                    P.WriteValue(FilterWheel.driverID, "DeviceIndex", wheelComboBox.SelectedIndex.ToString());
                foreach (DataGridViewRow row in filterGrid.Rows)
                {
                    P.WriteValue(FilterWheel.driverID, row.Index.ToString(), Convert.ToString(row.Cells[1].Value), FilterWheel.subkeyNames);
                    P.WriteValue(FilterWheel.driverID, row.Index.ToString(), Convert.ToString(row.Cells[2].Value), FilterWheel.subkeyOffsets);
                }
            }
        }
    }
}
