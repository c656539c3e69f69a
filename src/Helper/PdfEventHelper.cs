/*
 * Adds a "Page N / total" footer to each page of an iTextSharp PDF. OnOpenDocument sets up the
 * font, the direct content and an empty 50×50 template. OnEndPage writes "Page N / " and places
 * that template just after the text. OnCloseDocument then writes the final page count into the
 * template, so the total shows on every page. Any exception in a handler is shown in an error
 * dialog.
 */
using System;
using iTextSharp.text.pdf;
using BraleZo.Siteweb.Components.Dialog.Divers;
using iTextSharp.text;
using Microsoft.AspNetCore.Mvc;
using MudBlazor;


namespace BraleZo.Siteweb.Helper
{
	public class PdfEventHelper : PdfPageEventHelper
	{

		/// <summary>
		/// Shared drawing surface, set in OnOpenDocument and used by each OnEndPage.
		/// </summary>
		PdfContentByte cb;

		// we will put the final number of pages in a template
		PdfTemplate footerTemplate;

		// this is the BaseFont we are going to use for the header / footer
		BaseFont bf = null;

		
		float font_size = 8;

		/// <summary>
		/// GetRight(70) puts the text 70 points in from the right edge.
		/// </summary>
		float m_position_text_num_page_right = 70;

		/// <summary>
		/// GetBottom(10) puts the baseline 10 points above the bottom edge.
		/// </summary>
		float m_position_text_num_page_bottom = 10;

		DialogService m_dialogService { get; set; }

		public async override void OnOpenDocument(PdfWriter writer, Document document)
		{
			try
			{
				this.bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
				this.cb = writer.DirectContent;
				m_dialogService = new DialogService();
				// The template is placed on pages before it has any content, and it is filled only
				// when the document closes.
				footerTemplate = cb.CreateTemplate(50, 50);

			}
			catch (Exception E)
			{

				var currentDialog = await this.m_dialogService?.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur>  {
					{ x => x.m_message, E.ToString() } 
				},new()
				{
					BackdropClick = false,          // optional - default: true
					CloseButton = true,             // optional - default: false
				});
			}
		}



		public async override void OnEndPage(PdfWriter writer, Document document)
		{
			try
			{
				base.OnEndPage(writer, document);
				iTextSharp.text.Font baseFontNormal = new iTextSharp.text.Font(iTextSharp.text.Font.HELVETICA, font_size, iTextSharp.text.Font.NORMAL, BaseColor.Black);



				// For example, page 3 gives "Page 3 / ".
				string text =  "Page " + writer.PageNumber + " / ";
				
				cb.BeginText();
				cb.SetFontAndSize(bf, font_size);
				cb.SetTextMatrix(document.PageSize.GetRight(m_position_text_num_page_right), document.PageSize.GetBottom(m_position_text_num_page_bottom));
				cb.ShowText(text);
				cb.EndText();

				// The width is measured with the same font and size, so the template starts right
				// after the slash; on a 595-point-wide page it sits at 525 + len.
				float len = bf.GetWidthPoint(text, font_size);

				cb.AddTemplate(footerTemplate,
				   document.PageSize.GetRight(m_position_text_num_page_right) + len,
				   document.PageSize.GetBottom(m_position_text_num_page_bottom));
				
			}
			catch (Exception E)
			{

				var currentDialog = await this.m_dialogService?.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur>  {
					{ x => x.m_message, E.ToString() } 
				},new()
				{
					BackdropClick = false,          // optional - default: true
					CloseButton = true,             // optional - default: false
				});
			}
		}


		public async override void OnCloseDocument(PdfWriter writer, Document document)
		{
			try
			{
				base.OnCloseDocument(writer, document);
				footerTemplate.BeginText();
				footerTemplate.SetFontAndSize(bf, this.font_size);
				// The origin is where AddTemplate placed the template, on the footer baseline.
				footerTemplate.SetTextMatrix(0, 0);
				// The page number minus one is written; a writer reporting 6 at close yields "5".
				footerTemplate.ShowText((writer.PageNumber - 1).ToString());
				footerTemplate.EndText();
			}
			catch (Exception E)
			{

				var currentDialog = await this.m_dialogService?.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur>  {
					{ x => x.m_message, E.ToString() } 
				},new()
				{
					BackdropClick = false,          // optional - default: true
					CloseButton = true,             // optional - default: false
				});
			}
		}
	}
}
