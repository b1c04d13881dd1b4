using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using ValdeVo.Models;
using System.Windows;
namespace ValdeVo.Services;
public partial class PptComService : IPptComService
{
    public PptSlideInfo? GetSlideShapeInfo(string presentationPath, int slideIndex, string shapeName)
    {
        var r=PptRules.Current;
        dynamic app=GetOrCreateInstance();
        object? pres=FindOpenPresentation(app,presentationPath);

        bool ownsPres=pres==null;
        if(pres==null)
        {
            pres=OpenOwned(app,presentationPath,-1,0,0);
        }
        dynamic doc=pres;

        try
        {
            var s=doc.Slides[slideIndex];

            var gridMatch=Regex.Match(shapeName,@"^(.+)\s+\[R(\d+)C(\d+)\]$");
            if(gridMatch.Success)
            {
                _=gridMatch.Groups[1].Value;
                int gridRow=int.Parse(gridMatch.Groups[2].Value);
                int gridCol=int.Parse(gridMatch.Groups[3].Value);

                foreach(var sh in MatchingShape(s,shapeName))
                {
                    if((int)sh.HasTable!=-1)break;
                    try
                    {
                        var cell=sh.Table.Cell(gridRow,gridCol);
                        var cellFrame=cell.Shape.TextFrame2;
                        string raw=(string)cellFrame.TextRange.Text;

                        if(string.IsNullOrWhiteSpace(raw))
                            return new PptSlideInfo(slideIndex,shapeName,"","(빈 셀)",0,0,0,false,0f){IsEmpty=true};

                        float w=0f,h=0f;int lines=0;float fs=0f;
                        try{w=(float)Math.Round((float)cellFrame.TextRange.BoundHeight,1);}catch{}
                        try{h=(float)Math.Round((float)cell.Shape.Height,1);}catch{}
                        try{lines=(int)cellFrame.TextRange.Lines.Count;}catch{}
                        try{fs=(float)Math.Round((float)cellFrame.TextRange.Font.Size,1);}catch{}

                        bool ov=w>h+r.OverflowTolerance;
                        string prev=raw[..Math.Min(60,raw.Length)].Replace('\r',' ').Replace('\n',' ');
                        var table=new PptSlideInfo(slideIndex,shapeName,raw,prev,w,h,lines,ov,fs);
                        table.MaxLineHw=CalcMaxLineHw(raw);
                        table.HasBullet=ReadHasBullet(cellFrame);
                        return table;
                    }
                    catch{break;}
                }
                return null;
            }

            foreach(var sh in MatchingShape(s,shapeName))
            {
                if((int)sh.HasTextFrame!=-1)return null;
                try
                {
                    var frame=sh.TextFrame2;
                    string raw=(string)frame.TextRange.Text;
                    if(string.IsNullOrWhiteSpace(raw))
                        return new PptSlideInfo(slideIndex,shapeName,"","(빈 상자)",0,(float)Math.Round((float)sh.Height,1),0,false,0f){IsEmpty=true};

                    float bw=(float)Math.Round((float)frame.TextRange.BoundHeight,1);
                    float bh=(float)Math.Round((float)sh.Height,1);
                    int bc=0;float bfs=0f;
                    try{bc=(int)frame.TextRange.Lines.Count;}catch{}
                    try{bfs=(float)Math.Round((float)frame.TextRange.Font.Size,1);}catch{}
                    bool bov=bw>bh+r.OverflowTolerance;
                    string bprev=raw[..Math.Min(60,raw.Length)].Replace('\r',' ').Replace('\n',' ');
                    var br=new PptSlideInfo(slideIndex,shapeName,raw,bprev,bw,bh,bc,bov,bfs);
                    br.MaxLineHw=CalcMaxLineHw(raw);
                    br.HasBullet=ReadHasBullet(frame);
                    return br;
                }
                catch{return null;}
            }
            return null;
        }
        finally{if(ownsPres)SafeClose(doc);}
    }
}
