/*
 * Issue class descriptor whose equality and hash code use only Classification and ClassName, so
 * two entries differing only in DisplayName count as equal.
 */
using System;

namespace IssuesProvider.IrsModel
{
	public class IssueClass
	{
		public string DisplayName { get; set; }

		public string ClassName { get; set; }

		public string Classification { get; set; }

		public override int GetHashCode()
		{
			return this.Classification.GetHashCode() ^ ClassName.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			IssueClass iss = obj as IssueClass;
			if (iss == null)
				return false;
			return iss.Classification.Equals(this.Classification) && iss.ClassName.Equals(this.ClassName);
		}
	}
}
