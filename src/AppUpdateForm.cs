/*
 * Update dialog that fetches an update envelope, verifies it, and offers the download only when
 * the verified version is newer than the running one. The two button handlers share the envelope,
 * busy and offered fields. Checking fills envelope and offered. Applying needs a non-empty
 * envelope, stages it through prepare, and hands the result to the install callback. Each step is
 * an injectable delegate, with defaults taken from UpdateCore and UpdateDownload. One cancellation
 * source ties in-flight work to the window: closing cancels it, except while the hand-off to the
 * helper is under way.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using ThreadsWriter.Updates;

namespace ThreadsWriter {
  public sealed class AppUpdateForm:Form {
    readonly Label message;
    readonly TextBox notes;
    readonly Button check,apply;
    /// <summary>
    /// Cancelled when the window starts closing and disposed once it has closed, so a pending fetch
    /// or prepare sees the token end.
    /// </summary>
    readonly System.Threading.CancellationTokenSource cancel=new System.Threading.CancellationTokenSource();
    readonly ProgressBar progress=new ProgressBar{Name="updateProgress",Dock=DockStyle.Fill};
    readonly Label step=new Label{Name="updateStep",Dock=DockStyle.Fill};
    readonly Func<string,Task> launch;
    readonly Func<System.Threading.CancellationToken,Task<string>> fetch;
    readonly Func<string,System.Threading.CancellationToken,Task<string>> prepare;
    readonly Func<string> ready;
    readonly Func<string,UpdateManifest> verify;
    readonly string runningVersion;
    /// <summary>
    /// busy blocks re-entry into either handler, and offered records that a newer version was
    /// verified. handing is set once staging succeeds and keeps the window open until the install
    /// callback returns.
    /// </summary>
    bool busy,offered,handing;
    /// <summary>
    /// Raw envelope from the last successful check. While it is empty, the apply handler does
    /// nothing.
    /// </summary>
    string envelope="";
    public AppUpdateForm(Func<string,Task> install,Func<System.Threading.CancellationToken,Task<string>> read=null,
      Func<string,System.Threading.CancellationToken,Task<string>> stage=null,Func<string> readiness=null,
      Func<string,UpdateManifest> verifier=null,string currentVersion=null) {
      // When no version is passed, the dialog reports 1.76. VersionOf runs here before any control
      // is built, and its result is discarded.
      runningVersion=currentVersion??UpdateDownload.CurrentVersion;UpdateCore.VersionOf(runningVersion);
      verify=verifier??(e=>UpdateCore.Verify(e,null));ready=readiness??(()=>"");launch=install;
      fetch=read??UpdateDownload.ReadEnvelope;
      // Default staging passes Report as its progress callback, which may run off the UI thread;
      // Report marshals itself back.
      prepare=stage??((e,ct)=>UpdateDownload.Prepare(e,ct,null,(text,percent,extra)=>Report(text,percent,extra)));
      Text="글공방 업데이트";Name="AppUpdateForm";StartPosition=FormStartPosition.CenterParent;
      ClientSize=new Size(680,570);MinimumSize=new Size(680,570);Font=new Font("맑은 고딕",11F);BackColor=Color.FromArgb(248,250,252);
      var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=7};
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));root.RowStyles.Add(new RowStyle(SizeType.Absolute,85));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,26));root.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
      root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,60));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
      root.Controls.Add(new Label{Name="updateVersion",Text="현재 버전  "+runningVersion,Font=new Font(Font,FontStyle.Bold),AutoSize=true},0,0);
      message=new Label{Name="updateStatus",AutoSize=false,Height=80,Dock=DockStyle.Fill,
        Text="새 버전을 확인해 주세요.\n로그인·설정·예약 데이터는 업데이트로 덮어쓰지 않아요."};
      root.Controls.Add(message,0,1);
      notes=new TextBox{Name="updateNotes",Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill};
      // Added at row 2 and then moved to row 4, the 100-percent row, so the notes box takes the
      // stretching space and row 2 is left for the progress bar.
      root.Controls.Add(notes,0,2);root.SetRow(notes,4);
      root.Controls.Add(progress,0,2);
      root.Controls.Add(step,0,3);
      var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight,Padding=new Padding(0,10,0,0)};
      check=new Button{Name="updateCheck",Text="업데이트 확인",Width=155,Height=40};apply=new Button{Name="updateApply",Text="다운로드 · 적용",Enabled=false,Width=180,Height=40};
      buttons.Controls.Add(check);buttons.Controls.Add(apply);
      var log=new Button{Name="updateLog",Text="오류 기록 보기",Width=150,Height=40};
      // Opens the error log in the system Notepad, quoting the path so spaces survive. A missing
      // file or any failure is shown in the step label instead of being thrown.
      log.Click+=(s,e)=>{try{string p=UpdateJob.ClientLogPath;
        if(!File.Exists(p)){step.Text="아직 기록된 오류가 없어요.";return;}
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"notepad.exe"),"\""+p+"\""){UseShellExecute=true});
      }catch(Exception ex){step.Text=ex.Message;}};
      buttons.Controls.Add(log);
      root.Controls.Add(buttons,0,5);
      root.Controls.Add(new Label{Text="작성 중인 글은 복구본으로 보관하고 앱을 자동 종료·업데이트·재시작해요.\n적용 창에서 진행률과 성공·실패를 계속 확인할 수 있어요.",
        Dock=DockStyle.Fill,ForeColor=Color.FromArgb(60,70,85),Font=new Font("맑은 고딕",9F)},0,6);
      Controls.Add(root);
      // offered is cleared first, so a failed or older result leaves apply disabled when
      // SetBusy(false) runs in finally. On failure the envelope is also emptied, so apply cannot
      // stage an unverified envelope.
      check.Click+=async(s,e)=>{if(busy)return;offered=false;SetBusy(true);try{
        Report("새 버전과 배포자 서명을 확인하고 있어요…",0,"");
        // If the window closed during the fetch, the handler stops without touching controls.
        envelope=await fetch(cancel.Token);if(IsDisposed||cancel.IsCancellationRequested)return;
        var m=verify(envelope);notes.Text=m.notes.Replace("\n","\r\n");
        // Only a strictly newer version is offered; an equal version shows the up-to-date message
        // instead.
        offered=UpdateCore.VersionOf(m.version)>UpdateCore.VersionOf(runningVersion);
        message.Text=offered?"새 버전 "+m.version+"을 사용할 수 있어요.\n다운로드·적용을 누르면 종료와 재시작까지 자동으로 진행해요.":
          "최신 버전 "+runningVersion+"을 사용 중이에요.";step.Text="서명 확인 완료";
      }catch(Exception ex){if(!IsDisposed){Fail(ex);envelope="";offered=false;}}finally{SetBusy(false);}};
      // If anything below throws, handing is cleared again so the window can close.
      apply.Click+=async(s,e)=>{if(busy||envelope=="")return;SetBusy(true);try{
        // readiness returns an empty string when the update can proceed; any other text becomes
        // the error shown by Fail.
        string roomProblem=ready();if(roomProblem!="")throw new Exception(roomProblem);
        Report("업데이트 다운로드를 시작하고 있어요…",1,"창을 닫으면 다운로드를 취소해요.");
        string job=await prepare(envelope,cancel.Token);
        if(IsDisposed||cancel.IsCancellationRequested)return;
        // From here until launch finishes, FormClosing refuses to close the window, so the
        // hand-off is not cut off.
        handing=true;
        Report("업데이트 도우미의 시작을 확인하고 있어요…",85,"확인 후 앱이 자동으로 닫히고 진행 창에서 계속 안내해요.");
        // Setting DialogResult to OK before Close lets FormClosing pass the handing guard.
        await launch(job);DialogResult=DialogResult.OK;Close();
      }catch(Exception ex){handing=false;if(!IsDisposed)Fail(ex);}finally{SetBusy(false);}};
      FormClosing+=(sender,e)=>{
        if(handing&&DialogResult!=DialogResult.OK){e.Cancel=true;step.Text="업데이트 도우미의 시작을 확인 중이에요. 잠시 기다려 주세요.";return;}
        // Any other close cancels the token, aborting a pending fetch or prepare.
        cancel.Cancel();
      };
      FormClosed+=(s,e)=>cancel.Dispose();
    }
    void Report(string text,int percent,string extra) {
      if(IsDisposed)return;
      // Progress callbacks can arrive on background threads, so the call re-posts itself to the UI
      // thread without waiting.
      if(InvokeRequired){BeginInvoke(new Action(()=>Report(text,percent,extra)));return;}
      message.ForeColor=Color.FromArgb(25,40,55);message.Text=text;
      // percent is clamped to the bar's 0 to 100 range: 120 shows as 100, and -5 shows as 0.
      progress.Value=Math.Max(0,Math.Min(100,percent));step.Text=extra;
    }
    void Fail(Exception ex) {
      // Appends a UTC round-trip timestamp and the full exception text to the client log. Any
      // logging error is swallowed so the message below is still shown.
      try{Directory.CreateDirectory(UpdateDownload.JobsRoot);
        File.AppendAllText(UpdateJob.ClientLogPath,DateTimeOffset.UtcNow.ToString("o")+" | "+ex.ToString()+Environment.NewLine);
      }catch{}
      message.ForeColor=Color.Firebrick;
      message.Text="업데이트를 완료하지 못했어요.\n"+ex.Message;
      step.Text="현재 프로그램과 데이터는 유지돼요. 원인을 확인한 뒤 다시 적용할 수 있어요.";
    }
    /// <summary>
    /// apply is enabled only when idle and a newer version was offered.
    /// </summary>
    void SetBusy(bool value){busy=value;if(!IsDisposed){check.Enabled=!value;apply.Enabled=!value&&offered;}}
  }
}
