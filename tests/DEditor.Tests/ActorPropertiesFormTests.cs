/*
 * Checks the actor properties dialog. It opens showing the actor's team and editor-only flag. OK
 * writes the edited values back to the actor, Cancel leaves the actor as it was, and a typed team
 * number is held inside the control's range. Each case builds a new actor at team 3, works the
 * form's controls by name, and reads the actor after the form is disposed.
 */
using System.Windows.Forms;
using PelsaLor.DEngine;
using DEditor;
using Xunit;

namespace DEditor.Tests
{
    public class ActorPropertiesFormTests
    {
        static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too, and throws if no control has that name, since the
            // array it indexes is then empty.
            return (T)form.Controls.Find(name, true)[0];
        }

        static Actor Edit(string button, int team, bool invisible)
        {
            Actor actor = new Actor(new Engine(), "Bumblebee");
            actor.Team = 3;
            using (ActorPropertiesForm form = new ActorPropertiesForm(actor))
            {
                form.Show();
                Assert.Equal(3, Find<NumericUpDown>(form, "numTeam").Value);
                Assert.False(Find<CheckBox>(form, "chkActorEditorVisibleOnly").Checked);
                Find<NumericUpDown>(form, "numTeam").Text = team.ToString();
                Find<CheckBox>(form, "chkActorEditorVisibleOnly").Checked = invisible;
                Find<Button>(form, button).PerformClick();
            }
            return actor;
        }

        [Fact]
        public void OkWritesTheTeamAndVisibilityBack()
        {
            Actor actor = Edit("btnOK", 7, true);
            Assert.Equal(7, actor.Team);
            Assert.True(actor.EditorVisibleOnly);
        }

        [Fact]
        public void CancelWritesNothing()
        {
            Actor actor = Edit("btnCancel", 7, true);
            Assert.Equal(3, actor.Team);
            Assert.False(actor.EditorVisibleOnly);
        }

        [Fact]
        public void ATeamTypedOutsideTheRangeIsHeldToIt()
        {
            // Twenty is typed, and the test expects the control's upper bound of 12 to be what
            // reaches the actor.
            Assert.Equal(12, Edit("btnOK", 20, false).Team);
        }
    }
}
