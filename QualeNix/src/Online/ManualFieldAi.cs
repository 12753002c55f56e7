/*
 * Steers the controlled fielder automatically during manual play: Step picks a move direction or a
 * throw or cutoff each tick, and RunToEnd interleaves it with the play's own step until the play
 * is done.
 */
using QualeNix.Sim.Field;
namespace QualeNix.Online;
public static class ManualFieldAi{
    public static void Step(FieldPlay fp){if(!fp.ManualActive||fp.Done)return;int me=fp.ControlledFielder;if(me<0){fp.SetMoveDir(0);return;}var f=fp.F[me];
        if(fp.Ball==BallState.Batted){if(fp.TryIntercept(me,out var p,out _))fp.SetMoveDir(Toward(f.P,p));else fp.SetMoveDir(Toward(f.P,new V2(fp.BX,fp.BY)));return;}
        if(fp.Ball==BallState.Held&&fp.Holder==me){int aiChoice=fp.AiThrowChoice(out var coordinated);if(aiChoice>0&&coordinated){fp.SetMoveDir(Toward(f.P,FieldGeometry.Bases[aiChoice],.2));return;}fp.SetMoveDir(0);if(aiChoice>0)fp.CmdThrow(aiChoice);else if(me>=6)fp.CmdCutoff();}else fp.SetMoveDir(0);
    }
    public static void RunToEnd(FieldPlay fp){if(!fp.ManualActive){fp.RunToEnd();return;}for(int i=0;!fp.Done&&i<FieldPlay.MaxPlaySteps;i++){Step(fp);fp.Step();}}
    /// <summary>
    /// Returns 0 inside stop, else 1–8 by 45° sectors from +Y toward +X: +Y gives 1, +X gives 3.
    /// </summary>
    public static int Toward(V2 a,V2 b,double stop=.3){var d=new V2(b.X-a.X,b.Y-a.Y);if(d.Length<stop)return 0;double deg=Math.Atan2(d.X,d.Y)*180.0/Math.PI;return ((int)Math.Round(deg/45.0)+8)%8+1;}
}
