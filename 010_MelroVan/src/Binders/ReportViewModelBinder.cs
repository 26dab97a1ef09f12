using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using MelroVan.BL.Managers;

namespace MelroVan.Binders
{
    public partial class ReportViewModelBinder : IModelBinder
    {
    }
}
