/*
 * Maps the tBestellHinweis table, with key kBestellHinweis and text cText, and adds one static
 * helper that builds a row with the given text, inserts it and returns its Id.
 */
using Draderel.Common.Database;
using Draderel.Common.Utils;

namespace Draderel.Wawi.JTL.NewTable
{
	public sealed class TBestellHinweis : WawiTable
	{
		public enum Columns
		{
			Id,
			Text
		}

		public TBestellHinweis()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tBestellHinweis"; } }

		public string Text { get { return (string)this[(int)Columns.Text]; } set { this[(int)Columns.Text] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Id, "kBestellHinweis");
			RegisterColumn((int)Columns.Text, "cText");
		}

		public static long CreateNewBestellHinweis(DatabaseConnector wawi, string text)
		{
			var tBestellHinweis = new TBestellHinweis
			{
				Text = text
			};

			ExceptionUtils.DoCatched(() =>
			{
				wawi.Insert(tBestellHinweis);
				return;
			}, false);

			// Id is read from the same object that was handed to Insert, after that call.
			return tBestellHinweis.Id;

		}
	}
}
