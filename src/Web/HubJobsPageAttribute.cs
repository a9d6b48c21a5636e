/*
 * Gates Razor pages: the handler runs only when HubFeatures, read from the current HttpContext,
 * has managed jobs turned on.
 */
using BackupManager.Hub.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BackupManager.Hub.Web;

/// <summary>Marks a managed-jobs page: it answers 404 while <see cref="HubFeatures.ManagedJobs"/> is off.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class HubJobsPageAttribute : Attribute, IAsyncPageFilter
{
    public Task OnPageHandlerSelectionAsync(PageHandlerSelectedContext context) => Task.CompletedTask;

    public Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        if (HubFeatures.For(context.HttpContext).ManagedJobs)
        {
            return next();
        }
        // Setting Result and never calling next cuts the page short, so the handler does not run
        // and a 404 goes back.
        context.Result = new NotFoundResult();
        return Task.CompletedTask;
    }
}
