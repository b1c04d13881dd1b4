/*
 * Exports the chosen slides to one PDF by grouping them into runs of consecutive numbers and
 * exporting each run through the print ranges. Several runs go to temporary files that are merged
 * into the output. The finally block then puts back the earlier ranges, range type and saved flag.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using UglyToad.PdfPig.Writer;

namespace ValdeVo.Services {
public partial class PptComService : IPptComService {
static void ExportPdfRuns(dynamic prs,string output,System.Collections.Generic.IReadOnlyList<int> slides,bool includeHidden){
var runs=new System.Collections.Generic.List<(int First,int Last)>();
foreach(int s in slides){
// For slides 1,2,3,5 this gives runs (1,3) and (5,5).
if(runs.Count>0&&runs[runs.Count-1].Last==s-1)runs[runs.Count-1]=(runs[runs.Count-1].First,s);
else runs.Add((s,s));
}
bool wasSaved=true;
try{wasSaved=(int)prs.Saved==MsoTrue;}catch{}
dynamic opts=prs.PrintOptions;
var original=new System.Collections.Generic.List<(int First,int Last)>();
int oldType=PpPrintAll;
// Captured for the finally block; if reading fails, nothing is restored and the type falls back to
// PpPrintAll.
try{oldType=(int)opts.RangeType;dynamic oldRanges=opts.Ranges;int n=1;while(n<=(int)oldRanges.Count){original.Add(((int)oldRanges.Item(n).Start,(int)oldRanges.Item(n).End));n++;}}catch{}
var parts=new System.Collections.Generic.List<string>();
try{
foreach(var run in runs){
// A single run is written straight to the output, so nothing needs merging.
string part=runs.Count==1?output:Path.Combine(Path.GetTempPath(),$"valdevo-pdf-{Guid.NewGuid():N}.pdf");
if(runs.Count>1)parts.Add(part);
opts.Ranges.ClearAll();
dynamic exportRange=opts.Ranges.Add(run.First,run.Last);
ExportFixedFormat(prs,part,includeHidden,exportRange,PpPrintSlideRange);
}
if(runs.Count>1)File.WriteAllBytes(output,PdfMerger.Merge(parts.ToArray()));
}finally{
// Temporary parts are removed even when an export or the merge throws.
foreach(string p in parts)try{File.Delete(p);}catch{}
try{opts.Ranges.ClearAll();foreach(var range in original)opts.Ranges.Add(range.First,range.Last);opts.RangeType=oldType;}catch(Exception ex){PptDiagnosticLog.Event("pdf-restore-ranges-failed",new{error=ex.GetBaseException().Message});}
// The flag is set back only if it was true before, so editing the ranges here does not leave the
// presentation marked unsaved.
if(wasSaved)try{prs.Saved=MsoTrue;}catch{}
}
}
}
}
