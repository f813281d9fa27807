/*
 * Registers the outliner's Rhino commands and declares a private enum of state gesture kinds
 * inside the outliner panel's partial class. One command opens the outliner panel. A hidden
 * selection command selects every object that OutlinerGroupCommandInputRequest.Matches accepts. A
 * hidden report command prints the performance recorder's summary lines to the command line.
 */
using System;
using System.Runtime.InteropServices;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Command = Rhino.Commands.Command;
using Rhino.Display;
using Rhino.UI;
using Rhino.DocObjects;
using Rhino.Geometry;
using ObjectManager.Outliner;
using Eto.Drawing;

namespace ObjectManager
{
#pragma warning disable CS0618
  public sealed partial class ObjectOutlinerPanel : Panel, IPanel
  {
    private enum StateGestureKind
    {
      None,
      Favorite,
      Visibility,
      Lock,
      NewDetailVisibility,
      ModelVisibility
    }
#pragma warning restore CS0618
  }

  public class ShowObjectManagerCommand : Command
  {
    public ShowObjectManagerCommand()
    {
      // Instance stays null until the constructor runs, then holds the most recently constructed
      // command.
      Instance = this;
    }

    public static ShowObjectManagerCommand Instance
    {
      get;
      private set;
    }

    public override string EnglishName => "ObjectOutliner";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Passing immediateCreate: true builds the panel now rather than deferring creation; the
      // command reports Success regardless.
      Panels.OpenPanel(typeof(ObjectOutlinerPanel), immediateCreate: true);
      return Result.Success;
    }
  }

  [Guid("47e4d051-3910-4e09-89de-3f90111512ea")]
  [CommandStyle(Style.Hidden | Style.DoNotRepeat)]
  public sealed class ObjectOutlinerSelectGroupCommand : Rhino.Commands.SelCommand
  {
    public ObjectOutlinerSelectGroupCommand()
    {
      // BeQuiet suppresses selection messages, and TestLights makes light objects candidates for
      // SelFilter too.
      BeQuiet = true;
      TestLights = true;
    }

    public override string EnglishName => "ObjectOutlinerSelectGroup";

    protected override bool SelFilter(RhinoObject rhinoObject)
    {
      // SelCommand selects each candidate object for which this returns true.
      return OutlinerGroupCommandInputRequest.Matches(rhinoObject);
    }
  }

  [CommandStyle(Style.Hidden)]
  public sealed class ObjectOutlinerPerfReportCommand : Command
  {
    public override string EnglishName => "ObjectOutlinerPerfReport";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      foreach (string line in OutlinerPerformanceRecorder.CreateSummaryLines())
      {
        RhinoApp.WriteLine(line);
      }

      return Result.Success;
    }
  }
}
