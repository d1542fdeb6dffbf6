/*
 * Plain data holders for a question and its answer options; the constructor starts answers as an
 * empty list, so items can be added straight away.
 */
using System.Collections.Generic;
using SQLite;

namespace MELNOFEN
{
	public class Question
	{
		public string questionID;
		public string questionTitle;
		public List<Answer> answers;

		public Question()
		{
			answers = new List<Answer>();
		}
	}

	public class Answer
	{
		public string imageURL;
		public string imagePath;
		public string answerLabel;
		public string answerID;
	}
}
