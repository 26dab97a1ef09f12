/*
 * Converts the first sub-report's raw row arrays into column-name-to-text dictionaries for API
 * output, leaving out columns the user marked invisible. RenderReportData takes the report id from
 * the first element and fetches the user's sub-report settings. It then builds a column list that
 * skips the hidden set and projects the rows lazily through it. The result is one SubReportOutput
 * whose ApiData holds that projection, and any later elements of reportData are not rendered.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Reports
{
    public class ApiPresenter : IApiPresenter, IReportDataPresenter
    {
        private readonly IReportService reportService;
        private readonly IMapper mapper;
        private readonly IReportParamService paramService;
        private readonly IHttpContextAccessor accessor;
        private readonly IConfigurationRoot configuration;
        private readonly IUserSubReportService userSubReportService;
        private readonly IUserReportService userReportService;

        public ApiPresenter(IReportService reportService, IUserSubReportService userSubReportService,
            IUserReportService userReportService, IMapper mapper, IReportParamService paramService,
            IHttpContextAccessor accessor,
            IConfigurationRoot configuration)
        {
            this.reportService = reportService;
            this.userSubReportService = userSubReportService;
            this.userReportService = userReportService;
            this.mapper = mapper;
            this.paramService = paramService;
            this.accessor = accessor;
            this.configuration = configuration;
        }

        public async Task<IEnumerable<SubReportOutput>> RenderReportData(IEnumerable<SubReportData> reportData,
            IEnumerable<UserColumn> userColumnPeference,
            bool allowDataInsert, bool allowDataEdit, bool allowDelete, IUser user)
        {
            // reportData must hold at least one element, because First() throws on an empty
            // sequence before any service call is made.
            var reportId = reportData.First().ReportId;
            var userSubReports = (await userSubReportService.GetUserSubReportsAsync(reportId, user.Name)).ToList();
            var output = new ConcurrentBag<SubReportOutput>();
            var reportDataList = reportData as IList<SubReportData> ?? reportData.ToList();
            SubReportData result = reportDataList.First();
            IEnumerable<object[]> resultList = result.Data;
            // Both sides are lower-cased, so hiding ignores case: a preference for "Amount" hides
            // a data column keyed "AMOUNT".
            IEnumerable<string> hiddenColumns = userColumnPeference.Where(x => !x.IsVisible).Select(x => x.ColumnName.ToLower());
            // Each kept column carries its original position in DataColumns, so the row array can
            // still be indexed after filtering. For example, with columns A, B, C and B hidden,
            // the kept pairs are (A,0) and (C,2).
            var columns = result.DataColumns.Select((x, index) => new { x.Key, Index = index })
                .Where(x => !hiddenColumns.Contains(x.Key.ToLower()));
            // Select is deferred, so rows are converted each time ApiData is enumerated, not here.
            // A null cell makes ToString throw, and duplicate column keys make Dictionary.Add
            // throw.
            var data = resultList.Select(x =>
            {
                Dictionary<string, string> items = new Dictionary<string, string>();
                foreach (var column in columns)
                {
                    items.Add(column.Key, x[column.Index].ToString());
                }
                return items;
            });
            return new List<SubReportOutput>()
            {
                new SubReportOutput()
                {
                        ApiData = data,
                        AllColumnsVisible = true
                }
            };
        }
    }
}
