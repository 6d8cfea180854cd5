/*
 * HTML fragments for a problem-report mail: a start part, a per-item detail part, and an end part
 * that closes the layout.
 */
namespace Communication {
    internal static class MailParts {
        /// <summary>
        /// Placeholder {0} is the header title, and {1} and {2} are the opening body lines; the
        /// string ends inside an open span, so any text placed after it stays in the body's font
        /// until ProblemsMailEnd closes it.
        /// </summary>
        public const string ProblemsMailStart = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\\\">\r\n<html><head><title>Garsalix</title>\r\n\r\n<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\">\r\n</head>\r\n<body>\r\n<br>\r\n<table align=\"center\" cellpadding=\"0\" cellspacing=\"0\" width=\"650\">\r\n<tbody>\r\n<tr id=\"topshadow\">\r\n<td bgcolor=\"#ffffff\" height=\"10\" width=\"10\"></td>\r\n<td bgcolor=\"#ffffff\" height=\"10\"> </td>\r\n<td bgcolor=\"#ffffff\" height=\"10\" width=\"10\">\r\n</td>\r\n</tr>\r\n\r\n<tr id=\"header\">\r\n<td rowspan=\"2\" bgcolor=\"#ffffff\" width=\"10\"></td>\r\n<td align=\"center\" bgcolor=\"#e6f1fb\" height=\"102\">\r\n<table width=\"95%\">\r\n<tbody>\r\n<tr>\r\n<td align=\"left\">&nbsp;<span style=\"font-family: Trebuchet MS,Arial;\"><big><big><big>{0}</big></big></big></span><br>\r\n</td>\r\n</tr>\r\n</tbody>\r\n</table>\r\n</td>\r\n<td rowspan=\"2\" bgcolor=\"#ffffff\" width=\"10\">\r\n<br>\r\n</td>\r\n</tr>\r\n\r\n<tr id=\"content\">\r\n<td align=\"center\" bgcolor=\"#f4faff\">\r\n<table cellpadding=\"30\" width=\"95%\">\r\n<tbody>\r\n<tr>\r\n<td align=\"left\">\r\n<span style=\"font-family: Trebuchet MS,Arial;\">{1}<br>\r\n<br>\r\n{2}<br style=\"font-weight: bold;\">\r\n<br></span>\r\n<span style=\"font-family: Trebuchet MS,Arial;\">";
        /// <summary>
        /// Its first characters close the span that ProblemsMailStart leaves open. {0} goes before
        /// the comma of the sign-off line, {1} is the first footer line, and {2} precedes the fixed
        /// phone digits. The rest of the markup closes every table and the document, so this part
        /// must come last.
        /// </summary>
        public const string ProblemsMailEnd = "</span>\r\n<span style=\"font-family: Trebuchet MS,Arial;\">{0},<br>\r\n<br>\r\nGarsalix&nbsp;</span><big><span style=\"font-family: Trebuchet MS,Arial;\"><br>\r\n</span></big> </td>\r\n</tr>\r\n</tbody>\r\n</table>\r\n</td>\r\n</tr>\r\n<tr id=\"bottomshadow\">\r\n<td bgcolor=\"#ffffff\" height=\"10\" width=\"10\"><br>\r\n</td>\r\n<td bgcolor=\"#ffffff\" height=\"10\"> <br>\r\n\r\n</td>\r\n<td bgcolor=\"#ffffff\" height=\"10\" width=\"10\">\r\n<br>\r\n</td>\r\n</tr>\r\n<tr id=\"copyright\">\r\n<td><br>\r\n</td>\r\n<td>\r\n<table style=\"width: 100%;\">\r\n<tbody>\r\n<tr>\r\n<td padding-left=\"\" 45px=\"\"><img src=\"http://www.garsalix.example/c/templates/theme262/images/garsalix_logo.png\" alt=\"\" style=\"border: 0px solid ; margin: 5px 5px 0px; width: 326px; height: 69px;\" hspace=\"0\" vspace=\"0\"><small><span style=\"font-family: Trebuchet MS,Arial;\"><br>\r\n<br>\r\n{1}</span><br style=\"font-family: Trebuchet MS,Arial;\">\r\n<br style=\"font-family: Trebuchet MS,Arial;\">\r\n\r\n<span style=\"font-family: Trebuchet MS,Arial;\">Examplestreet\r\n1, 00000 Sampletown</span><br style=\"font-family: Trebuchet MS,Arial;\">\r\n<span style=\"font-family: Trebuchet MS,Arial;\">{2}\r\n(00) 000 00&nbsp;000<br>\r\n</span></small><small><span style=\"font-family: Trebuchet MS,Arial;\"><a href=\"http://www.garsalix.example/\">http://www.garsalix.example</a><br>\r\n</span></small><br>\r\n<small><span style=\"font-family: Trebuchet MS;\"></span></small>\r\n</td>\r\n<td style=\"vertical-align: top;\"><span class=\"Apple-style-span\" style=\"border-collapse: separate; color: rgb(0, 0, 0); font-family: 'Times New Roman'; font-size: 16px; font-style: normal; font-variant: normal; font-weight: normal; letter-spacing: normal; line-height: normal; orphans: 2; text-indent: 0px; text-transform: none; white-space: normal; widows: 2; word-spacing: 0px;\"><span class=\"Apple-style-span\" style=\"font-family: Verdana,Arial,Helvetica,sans-serif; font-size: 10px; line-height: 18px; text-align: center; white-space: pre;\">© 2010 Garsalix</span></span><small><small><span style=\"font-family: Trebuchet MS,Arial;\"></span></small><span style=\"font-family: Times New Roman,Times,serif;\"></span><br>\r\n</small></td>\r\n</tr>\r\n</tbody>\r\n</table>\r\n</td>\r\n\r\n<td></td>\r\n</tr>\r\n</tbody>\r\n</table>\r\n</body></html>";
        /// <summary>
        /// It has no enclosing block element, so several filled copies can sit one after another in
        /// the open span; {0} is shown bold as a heading and {1} is the detail text, followed by a
        /// blank line.
        /// </summary>
        public const string ProblemMailDetails = "<span style=\"font-weight: bold;\">{0}</span> <br>{1}<br><br>";
    }
}
