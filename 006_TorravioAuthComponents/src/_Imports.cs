/*
 * An empty class in the component namespace; Execute has no body, so nothing here runs.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Torravio.Auth.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
