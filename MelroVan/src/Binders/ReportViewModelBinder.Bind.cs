/*
 * Builds the parameter view model from posted form values by hand. It reads the head fields and
 * finds the report that owns the parameters. It then creates one parameter entry per stored
 * parameter, in display order, fills its value from the post, and adds each validation error to
 * model state under the posted key. The result is set to success even when errors were added, so a
 * caller sees invalid input only through ModelState.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelroVan.BL;
using MelroVan.BL.Reports;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Validators;
using MelroVan.ViewModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MelroVan.Binders
{
    /// <summary>
    /// Binds a posted parameter form to a <see cref="ReportParametersViewModel"/>: the report's head
    /// fields, and for each stored parameter of the report (of its root report for a saved one) the
    /// posted "Parameters[name].Value", checked by the parameter validator.
    /// </summary>
    public partial class ReportViewModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            var services = bindingContext.HttpContext.RequestServices;
            var configuration = services.GetRequiredService<IConfigurationRoot>();
            var uow = services.GetRequiredService<IUnitOfWork>();
            var validator = services.GetRequiredService<IReportParameterValidator>();
            var values = bindingContext.ValueProvider;

            // A failed parse leaves zero, so a missing or non-numeric ReportId binds as 0 rather
            // than failing.
            int.TryParse(values.GetValue("ReportId").FirstValue, out var reportId);
            long.TryParse(values.GetValue("GeneratorId").FirstValue, out var generatorId);
            var model = new ReportParametersViewModel
            {
                ReportId = reportId,
                GeneratorId = generatorId,
                ReportTitle = values.GetValue("ReportTitle").FirstValue,
                ReportFileName = values.GetValue("ReportFileName").FirstValue,
                isAutoRefresh = values.GetValue("isAutoRefresh").FirstValue
            };

            // A saved report keeps its parameters on its root report, and the posted id is used
            // when the lookup yields no root id. Example: report 12 with RootReportId 5 reads the
            // parameters of report 5.
            var ownerId = uow.Repository.GetById<Report>(reportId, false)?.RootReportId ?? reportId;
            foreach (var stored in uow.Repository.Get<ReportParam>(p => p.ReportId == ownerId).OrderBy(p => p.DisplayOrder))
            {
                var key = $"Parameters[{stored.Name}].Value";
                // An unknown type string leaves the enum's default value rather than stopping the
                // binding.
                Enum.TryParse<InputControlType>(stored.Type, true, out var type);
                // An absent form key gives a null Value rather than an empty array.
                var parameter = new ReportParameterViewModel(configuration)
                {
                    Id = stored.Id,
                    Name = stored.Name,
                    Type = type,
                    IsOptional = stored.IsOptional,
                    DisplayName = stored.DisplayName,
                    Value = values.GetValue(key).Length == 0 ? null : (string[])values.GetValue(key).Values
                };
                model.Parameters.Add(parameter);
                foreach (var error in validator.Validate(parameter).Errors)
                {
                    bindingContext.ModelState.AddModelError(key, error.ErrorMessage);
                }
            }

            bindingContext.Result = ModelBindingResult.Success(model);
            return Task.CompletedTask;
        }
    }
}
