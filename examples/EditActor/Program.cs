using System;
using System.Windows.Forms;
using PelsaLor.DEngine;
using DEditor;

// Opens the actor properties dialog for an actor of team 3, then prints what the actor holds.
class Program
{
    [STAThread]
    static void Main()
    {
        Actor actor = new Actor(new Engine(), "Bumblebee");
        actor.Team = 3;
        using (ActorPropertiesForm form = new ActorPropertiesForm(actor))
            Console.WriteLine("dialog: " + form.ShowDialog());
        Console.WriteLine("team: " + actor.Team);
        Console.WriteLine("EditorVisibleOnly: " + actor.EditorVisibleOnly);
    }
}
