/*
 * Sends a ticket for Wtf-level messages, the highest level, unless the lowercased text contains
 * one of six excluded phrases. The summary is fixed, and the description is the converted message
 * text.
 */
using System;
using System.Reflection;
using Draderel.Utils;

namespace Draderel.Common.Logging
{
	public class TicketProvider : LogProvider
    {
		public TicketProvider() : base() { }

		protected override LogMessage OnHandle(LogMessage message, bool writeLive = false)
		{
			if (message.Level >= Log.LogLevel.Wtf)
			{
				if (	!message.Message.ToLower().Contains("could not connect to database")
                    &&  !message.Message.ToLower().Contains("shutdown")
                    &&  !message.Message.ToLower().Contains("anmeldevorgang")
                    &&  !message.Message.ToLower().Contains("handshakes")
                    &&  !message.Message.ToLower().Contains("instanzspezifisch")
                    &&  !message.Message.ToLower().Contains("post-login")) { 
					var ticket = new Draderel.Utils.Ticket();
					ticket.fields.summary = "unhandled exception";
					ticket.fields.description = message.Message.ConvertUmlaute().ToUTF8();

					// GetExecutingAssembly names the assembly that holds this provider, not the
					// running application.
					ticket.fields.environment = Assembly.GetExecutingAssembly().FullName;

					// Both callbacks are empty, so the send's outcome is ignored and the message
					// passes on unchanged.
					Draderel.Utils.TicketUtils.SendTicket(
						ticket, 
						message.Message, 
						() => { }, 
						s => { }
					);
				}
			}
			return message;
		}
	}
}
