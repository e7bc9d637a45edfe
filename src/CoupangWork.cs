/*
 * Holds per-product state for a batch run, validates a product chosen from a deal list, derives a
 * key that identifies it, and offers a dialog for checking several products at once. The dialog
 * returns the checked selections, each of which ReadChoice normalizes before it becomes a
 * DiscoveryBatchItem. Items track their status as plain strings that Label turns into display
 * text. DiscoveryBatchRecord groups the items with the draft as it was before the batch started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ThreadsWriter {
public sealed class DiscoveryBatchItem {
    public FallcentSelection selection;
    /// <summary>
    /// Status starts as "pending", which Label shows through its default case.
    /// </summary>
    public Draft draft;public string status="pending",stage="",message="",originalUrl="",affiliateUrl="",jobId="",scheduledAt="";
    public string hashtagJobId="",hashtagScheduledAt="",hashtagStatus="",hashtagError="";
    public CoupangBrowserResult issued;
    public override string ToString() {return "["+Label(status)+"] "+(selection==null?"상품":selection.name);}
    /// <summary>
    /// Any value not listed, including "pending", gets the default label.
    /// </summary>
    public static string Label(string value){switch(value){case "queued":return "예약 완료";case "duplicate":return "기존 예약";case "failed":return "실패";case "cancelled":return "중단";case "stopped":return "대기 중지";case "skipped":return "발급 제한";case "working":return "처리 중";default:return "대기";}}
}
public sealed class DiscoveryBatchRecord {
    public string version="discovery-batch-v1",startedAt="",finishedAt="",source="";
    public Draft before;public List<DiscoveryBatchItem> items=new List<DiscoveryBatchItem>();
}
public sealed class DiscoveryBatchStopException : Exception {public DiscoveryBatchStopException(string message):base(message){}}
public static class DiscoveryBatchPolicy {
    /// <summary>
    /// Hotdeal items must come from a hotdeal page and a detail URL whose vendor id equals
    /// vendorItemId, and an empty purchase URL is allowed. Other items are rebuilt by serializing
    /// them and passing the JSON to FallcentPolicy.ReadSelection.
    /// </summary>
    public static FallcentSelection ReadChoice(FallcentSelection item,bool hotdeal){
        if(item==null)throw new Exception("선택한 상품이 비어 있어요.");
        if(hotdeal){
            if(!HotdealPolicy.IsPage(item.source)||!HotdealPolicy.IsDetail(item.discoveryUrl)||HotdealPolicy.Vendor(item.discoveryUrl)!=item.vendorItemId)throw new Exception("현재 핫딜집 목록의 상품·옵션을 확인하지 못했어요.");
            if(item.purchaseUrl!=""&&!HotdealPolicy.IsPurchase(item.purchaseUrl,item.vendorItemId))throw new Exception("상품의 구매 주소가 일치하지 않아요.");
        }else item=FallcentPolicy.ReadSelection(Logic.Json.Serialize(item),item.discoveryUrl);
        // The name is normalized before the check, so a name cut below 2 characters is rejected.
        item.name=Logic.ProductTitle(item.name??"");
        if(item.name.Length<2||item.name.Length>500)throw new Exception("선택한 상품명을 확인하지 못했어요.");
        return item;
    }
    /// <summary>
    /// For example, a hotdeal detail item with vendorItemId "123" gets "hotdeal:123", while any
    /// other item is keyed by its discovery URL.
    /// </summary>
    public static string Key(FallcentSelection s){return HotdealPolicy.IsDetail(s.discoveryUrl)?"hotdeal:"+s.vendorItemId:"fallcent:"+s.discoveryUrl;}
}
public sealed class DiscoveryPickForm : Form {
    readonly CheckedListBox choices=new CheckedListBox();readonly List<FallcentSelection> items;
    public FallcentSelection[] SelectedItems=new FallcentSelection[0];
    public DiscoveryPickForm(IEnumerable<FallcentSelection> source){
        items=source.ToList();Text="목록에서 여러 상품 선택";StartPosition=FormStartPosition.CenterParent;MinimumSize=new System.Drawing.Size(650,450);ClientSize=new System.Drawing.Size(850,610);Font=new System.Drawing.Font("맑은 고딕",11F);BackColor=StudioTheme.Canvas;
        var panel=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Padding=new Padding(20)};panel.RowStyles.Add(new RowStyle(SizeType.Absolute,58));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,54));Controls.Add(panel);
        panel.Controls.Add(new Label{Dock=DockStyle.Fill,Text="현재 목록에서 필요한 상품을 체크하세요.\n표시 가격은 참고값이며, 게시글에는 내 링크에서 다시 확인한 값을 사용해요.",ForeColor=StudioTheme.Ink},0,0);
        choices.Name="discoveryChoices";choices.Dock=DockStyle.Fill;choices.CheckOnClick=true;choices.HorizontalScrollbar=true;choices.IntegralHeight=false;
        // Rows are added in the same order as items, so the checked indices map straight back to
        // selections.
        foreach(var i in items)choices.Items.Add(i.name+(i.price==""?"":" · 참고 "+i.price));
        panel.Controls.Add(choices,0,1);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(0,8,0,0)};panel.Controls.Add(actions,0,2);
        // Each button's handler captures its own value, so one checks every row and the other
        // clears every row.
        foreach(var value in new[]{true,false}){var b=new StudioButton{Text=value?"전체 선택":"선택 해제",Width=110,Height=38};b.Click+=delegate{for(int i=0;i<choices.Items.Count;i++)choices.SetItemChecked(i,value);};actions.Controls.Add(b);}
        // With nothing checked the click does nothing and the dialog stays open.
        var ok=new StudioButton{Name="discoveryChoicesAdd",Text="선택한 상품 담기",Width=180,Height=38,BackColor=StudioTheme.Accent,ForeColor=System.Drawing.Color.White};ok.Click+=delegate{SelectedItems=choices.CheckedIndices.Cast<int>().Select(i=>items[i]).ToArray();if(SelectedItems.Length==0)return;DialogResult=DialogResult.OK;Close();};actions.Controls.Add(ok);
        // Closing without setting DialogResult leaves the caller with a non-OK result.
        var cancel=new StudioButton{Text="취소",Width=90,Height=38};cancel.Click+=delegate{Close();};actions.Controls.Add(cancel);
    }
}
}
