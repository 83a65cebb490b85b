/*
 * Answer adds a payload of minimum and maximum version strings to AnswerState, which carries a
 * key, a numeric state, an error list and a stop flag.
 */
using System;

namespace Draderel.Common
{
	public class Answer : AnswerState
	{
		public Answers answer { get; set; }
	}

	public class Answers
	{
		public String maxVersion { get; set; }

		public String minVersion { get; set; }
	}

	public class AnswerState
	{
		public String key { get; set; }

		public int state { get; set; }

		public String[] error { get; set; }

		public bool stop { get; set; }
	}
}
