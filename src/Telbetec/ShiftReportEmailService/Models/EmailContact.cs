/*
 * Name and address pair bound from the EmailFrom configuration section.
 */
namespace Telbetec.ShiftReportEmailService.Models;

public class EmailContact
{
    public string Name { get; set; }
    public string Email { get; set; }
}
