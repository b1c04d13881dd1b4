/*
 * Reads text measurements for one named shape on a given slide of a PowerPoint presentation
 * through late-bound COM calls. When the name ends in an "[RnCm]" suffix, it reads one table cell
 * instead. It reuses a presentation that is already open, or opens one itself and closes only that
 * one. The result carries the raw text, a preview, the bound and box heights, the line count, the
 * font size, an overflow flag, and values from CalcMaxLineHw and ReadHasBullet; null means no
 * usable shape or text.
 */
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
        dynamic? pres=FindOpenPresentation(app,presentationPath);

        // This is set before opening so that the finally block closes only a presentation this
        // call opened.
        bool ownsPres=pres==null;
        if(pres==null)
        {
            pres=OpenOwned(app,presentationPath,MsoTrue,MsoFalse,MsoFalse);
        }
        try
        {
            var s=pres.Slides[slideIndex];

            // For example, "Table 3 [R2C4]" gives row 2 and column 4, while the full name, suffix
            // included, is still passed to MatchingShape.
            var gridMatch=Regex.Match(shapeName,@"^(.+)\s+\[R(\d+)C(\d+)\]$");
            if(gridMatch.Success)
            {
                int gridRow=int.Parse(gridMatch.Groups[2].Value);
                int gridCol=int.Parse(gridMatch.Groups[3].Value);

                foreach(var sh in MatchingShape(s,shapeName))
                {
                    // Only the first matching shape counts: if it has no table, or any cell read
                    // throws (such as a row out of range), the loop breaks and null is returned.
                    if((int)sh.HasTable!=MsoTrue)break;
                    try
                    {
                        var cell=sh.Table.Cell(gridRow,gridCol);
                        var cellFrame=cell.Shape.TextFrame2;
                        string raw=(string)cellFrame.TextRange.Text;

                        if(string.IsNullOrWhiteSpace(raw))
                            return new PptSlideInfo(slideIndex,shapeName,"","(빈 셀)",0,0,0,false,0f){IsEmpty=true};

                        float boundHeight=0f,boxHeight=0f;int lines=0;float fontSize=0f;
                        // Each measurement is read on its own, so one failing property leaves only
                        // that value at 0.
                        try{boundHeight=(float)Math.Round((float)cellFrame.TextRange.BoundHeight,1);}catch{}
                        try{boxHeight=(float)Math.Round((float)cell.Shape.Height,1);}catch{}
                        try{lines=(int)cellFrame.TextRange.Lines.Count;}catch{}
                        try{fontSize=(float)Math.Round((float)cellFrame.TextRange.Font.Size,1);}catch{}

                        // For example, a bound height of 52.3, a box height of 50.0 and a
                        // tolerance of 2 give 52.3 > 52.0, so the text is flagged as overflowing.
                        bool overflow=boundHeight>boxHeight+r.OverflowTolerance;
                        // Takes at most 60 characters and turns CR and LF into spaces, so the
                        // preview stays on one line.
                        string preview=raw[..Math.Min(60,raw.Length)].Replace('\r',' ').Replace('\n',' ');
                        var info=new PptSlideInfo(slideIndex,shapeName,raw,preview,boundHeight,boxHeight,lines,overflow,fontSize);
                        info.MaxLineHw=CalcMaxLineHw(raw);
                        info.HasBullet=ReadHasBullet(cellFrame);
                        return info;
                    }
                    catch{break;}
                }
                return null;
            }

            foreach(var sh in MatchingShape(s,shapeName))
            {
                // Unlike the table path, a failure reading BoundHeight or Height here falls to the
                // catch and returns null.
                if((int)sh.HasTextFrame!=MsoTrue)return null;
                try
                {
                    var frame=sh.TextFrame2;
                    string raw=(string)frame.TextRange.Text;
                    if(string.IsNullOrWhiteSpace(raw))
                        return new PptSlideInfo(slideIndex,shapeName,"","(빈 상자)",0,(float)Math.Round((float)sh.Height,1),0,false,0f){IsEmpty=true};

                    float boundHeight=(float)Math.Round((float)frame.TextRange.BoundHeight,1);
                    float boxHeight=(float)Math.Round((float)sh.Height,1);
                    int lines=0;float fontSize=0f;
                    try{lines=(int)frame.TextRange.Lines.Count;}catch{}
                    try{fontSize=(float)Math.Round((float)frame.TextRange.Font.Size,1);}catch{}
                    bool overflow=boundHeight>boxHeight+r.OverflowTolerance;
                    string preview=raw[..Math.Min(60,raw.Length)].Replace('\r',' ').Replace('\n',' ');
                    var info=new PptSlideInfo(slideIndex,shapeName,raw,preview,boundHeight,boxHeight,lines,overflow,fontSize);
                    info.MaxLineHw=CalcMaxLineHw(raw);
                    info.HasBullet=ReadHasBullet(frame);
                    return info;
                }
                catch{return null;}
            }
            return null;
        }
        finally{if(ownsPres)SafeClose(pres);}
    }
}
