/*
 * Static helpers: one reports an exception in a message box and the debug output, and the others
 * add or extend lines in the results list box.
 */
using System;
using System.Windows.Forms;

namespace GenericHid
{
    class Common
    {
        /// <summary>
        /// Has to be assigned before any Display method runs, since they use it directly.
        /// </summary>
        public static ListBox lstResults;

        /// <summary>
        /// Errors while reporting, such as an exception without a TargetSite, are caught and
        /// written to the debug output instead.
        /// </summary>
        public static void HandleException(String moduleName, Exception e)
        {
            try {
                string message = "Exception: " + e.Message + Environment.NewLine
                                + "Module: " + moduleName + Environment.NewLine
                                + "Method: " + e.TargetSite.Name;
                string caption = "Unexpected Exception";

                MessageBoxButtons buttons = MessageBoxButtons.OK;
                MessageBox.Show(message, caption, buttons);

                System.Diagnostics.Debug.Write(message);
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine(@"HandleException: " + ex.Message);
            }
        }
        public static void DisplayResultNextLine(String result)
        {
            lstResults.Items.Add(result);
            lstResults.Refresh();
            lstResults.SelectedIndex = lstResults.Items.Count - 1;
        }
        public static void DisplayResultSameLine(String result)
        {
            // Appends to the last item, so the list must not be empty.
            lstResults.Items[lstResults.Items.Count - 1] += result;
            lstResults.Refresh();
        }
        public static void ScrollToBottomOfResultList()
        {
            // Selects the last item only when it is not already selected.
            if (lstResults.Items.Count > 0)
                if (lstResults.SelectedIndex != (lstResults.Items.Count - 1))
                    lstResults.SelectedIndex = lstResults.Items.Count - 1;
        }
    }
}
