/*
 * Streams a progress display into the HTTP response while the page is still being built. The
 * constructor writes a title span with an empty inner span, and each Update writes a script that
 * sets or appends that inner span's text. Hide writes a script that hides the outer span. Nothing
 * is written when there is no current HTTP context.
 */
using System.Web;
using System.Text;

namespace DravaTor {
    public class ProgressBar {
        
        private string value = "";

        public ProgressBar(string title) {
            StringBuilder output = new StringBuilder();
            output.Append("<span id=\"pb1\" style=\"font-family:Tahoma;font-size:12px;position:absolute;top:13px;left:10px;\">");
            output.Append(title);
            output.Append("<span id=\"pb2\"></span></span>");
            this.Flush(output.ToString());
        }

        public void Update(string value) {
            StringBuilder output = new StringBuilder();
            Client.JavaScript1(output);
            output.Append(Client.ID("pb2"));
            output.Append(".innerHTML = '");
            output.Append(Client.Text(this.value = value));
            output.Append("';");
            Client.JavaScript2(output);
            this.Flush(output.ToString());
        }

        /// <summary>
        /// With append true the script uses += and adds the text after the existing content instead
        /// of replacing it.
        /// </summary>
        public void Update(string value, bool append) {
            StringBuilder output = new StringBuilder();
            Client.JavaScript1(output);
            output.Append(Client.ID("pb2"));
            output.Append(".innerHTML ");
            output.Append(append ? "+=" : "=");
            output.Append(" '");
            output.Append(Client.Text(this.value = value));
            output.Append("';");
            Client.JavaScript2(output);
            this.Flush(output.ToString());
        }

        public void Update(int value) {
            // Values outside 0 to 100 are ignored; 42 is shown as "42%".
            if(value >= 0 && value <= 100) {
                this.Update(value.ToString() + "%");
            }
        }

        public void Hide() {
            if(HttpContext.Current == null) {
                return;
            }
            this.Flush(Client.JavaScript(Client.ID("pb1") + ".style.display = 'none';"));
            if(DomLib.IsIE || DomLib.IsOpera) {
                // For IE and Opera this opens a hidden span without closing it, and the matching
                // closing tag is kept in session under TrimStream.
                this.Flush("<span style=\"display:none;\">");
                HttpContext.Current.Session["TrimStream"] = "</span>";
            }
        }

        private void Flush(string value) {
            if(HttpContext.Current == null) {
                return;
            }
            // Flushing after each write sends the markup to the browser at once instead of when
            // the page completes.
            HttpContext.Current.Response.Write(value);
            HttpContext.Current.Response.Flush();
        }
    }
}
