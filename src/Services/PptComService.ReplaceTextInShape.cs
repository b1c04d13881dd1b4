/*
 * Replaces case-sensitive matches of a string in one slide shape's text and returns the count.
 */
using System;

namespace ValdeVo.Services
{
	public partial class PptComService : IPptComService
	{
		public int ReplaceTextInShape(string presentationPath, int slideIndex, string address, string find, string replace)
		{
			return OnSlide<int>(presentationPath, slideIndex, true, slide =>
			{
				// An empty search string returns zero without searching.
				if (string.IsNullOrEmpty(find))
					return 0;

				var tr = RequireShape(slide, slideIndex, address).TextFrame2.TextRange;
				int count = 0;
				int start = 0;
				// Stops after 1000 replacements.
				for (int i = 0; i < 1000; i++)
				{
					dynamic pos = tr.Replace(find, replace, start, MsoTrue, MsoFalse);
					if (pos == null)
						break;

					count++;
					// Resumes after the new text so it isn't matched again; Start 5, Length 3
					// gives 7.
					start = (int)pos.Start - 1 + (int)pos.Length;
				}
				return count;
			}, "ReplaceTextInShape");
		}
	}
}
