/*
 * Tests UIHelper against real WinForms windows: the focus queries, the override hook, the
 * visibility check and on-screen placement. ShowForm builds a form, panel and text box chain,
 * shows it and gives focus to the text box, and the focus tests expect that chain back innermost
 * first. The override test replaces the focus lookup and resets it to null in finally, so the
 * replacement does not outlive the test.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PELTELOR.ElreVia.Utilities.Tests
{
    public class UIHelperTests
    {
        /// <summary>
        /// A shown form holding a panel with a focused text box.
        /// </summary>
        private static Form ShowForm(out Panel panel, out TextBox textBox)
        {
            var form = new Form();
            panel = new Panel();
            textBox = new TextBox();
            panel.Controls.Add(textBox);
            form.Controls.Add(panel);
            form.Show();
            // Pumps pending window messages so the form is actually created and visible before
            // Focus is called, since Focus has no effect on a control that cannot yet receive
            // focus.
            Application.DoEvents();
            textBox.Focus();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void FocusedTextBoxAndItsParentsInnermostFirst()
        {
            using (Form form = ShowForm(out Panel panel, out TextBox textBox))
            {
                // The expected order runs from the focused control outward: text box, then panel,
                // then form.
                Assert.Equal(new Control[] { textBox, panel, form }, UIHelper.GetFocusedUiElements<Control>().ToArray());
                Assert.Same(textBox, UIHelper.GetFirstFocusedUiElement<TextBox>());
                Assert.Same(panel, UIHelper.GetFirstFocusedUiElement<Panel>());
#pragma warning disable CS0618
                // The obsolete API, with its CS0618 warning silenced, must return the same chain
                // as an array.
                Assert.Equal(new Control[] { textBox, panel, form }, UIHelper.GetFocusedControls());
#pragma warning restore CS0618
            }
        }

        [Fact]
        public void OverrideReplacesTheLookup()
        {
            try
            {
                // The override yields mixed objects, and the typed query keeps only the strings in
                // their order, dropping the 1. No Control is present, so the first-match query
                // returns null.
                UIHelper.SetFocusedUiElementOverride(() => new object[] { "first", 1, "second" });
                Assert.Equal(new[] { "first", "second" }, UIHelper.GetFocusedUiElements<string>());
                Assert.Null(UIHelper.GetFirstFocusedUiElement<Control>());

                // An override that returns null gives an empty sequence rather than an exception.
                UIHelper.SetFocusedUiElementOverride(() => null);
                Assert.Empty(UIHelper.GetFocusedUiElements<string>());
            }
            finally
            {
                UIHelper.SetFocusedUiElementOverride(null);
            }
        }

        [Fact]
        public void IsShownNeedsEveryParentVisible()
        {
            using (ShowForm(out Panel panel, out TextBox textBox))
            {
                Assert.True(UIHelper.IsShown(textBox));
                // Hiding only the parent panel is enough to make IsShown false for the text box
                // inside it.
                panel.Visible = false;
                Assert.False(UIHelper.IsShown(textBox));
                Assert.Throws<ArgumentNullException>(() => UIHelper.IsShown(null));
            }
        }

        [Fact]
        public void FormOffEveryScreenMovesOntoTheFirst()
        {
            Rectangle screen = Screen.AllScreens[0].Bounds;
            using (var offScreen = new Form { StartPosition = FormStartPosition.Manual, Size = new Size(200, 100), Location = new Point(-5000, -5000) })
            using (var onScreen = new Form { StartPosition = FormStartPosition.Manual, Size = new Size(200, 100), Location = new Point(screen.X + 10, screen.Y + 10) })
            {
                UIHelper.AssureFormIsVisibleOnScreen(offScreen);
                UIHelper.AssureFormIsVisibleOnScreen(onScreen);

                // The off-screen form is centred on the first screen and clamped to its origin.
                // For a 1920x1080 screen at 0,0 that gives (1720/2, 980/2) = (860, 490).
                Assert.Equal(new Point(Math.Max(screen.X, screen.X + (screen.Width - 200) / 2), Math.Max(screen.Y, screen.Y + (screen.Height - 100) / 2)), offScreen.Location);
                // A form that is already on a screen keeps its location.
                Assert.Equal(new Point(screen.X + 10, screen.Y + 10), onScreen.Location);
            }
        }
    }
}
