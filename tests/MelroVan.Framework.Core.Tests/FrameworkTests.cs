/*
 * Tests three framework helpers on their own: the in-memory cache manager's load-on-miss, expiry,
 * overwrite and prefix removal; the settings manager reading the test assembly's App.config; and
 * two AutoMapper value resolvers that carry a nullable enum across to another enum type and to its
 * display text. Each test builds its own instances, so the tests share no objects.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using AutoMapper;
using MelroVan.Framework.Core.Cache.Services;
using MelroVan.Framework.Core.Configuration;
using MelroVan.Framework.Core.Mappings;
using Xunit;

public class FrameworkTests
{
    /// <summary>
    /// Payment.Paid has a Display attribute and Open has none. The mapping test expects the
    /// attribute's name for the first and the plain member name for the second.
    /// </summary>
    public enum Payment { Open, [Display(Name = "Paid in full")] Paid }
    public enum Invoice { Open, Paid }

    [Fact]
    public void MemoryCacheKeepsValueUntilItExpires()
    {
        var cache = new MemoryCacheManagerService();
        var calls = 0;
        // Each call of the loader increments calls before it builds the string, so the value shows
        // how many loads the cache made: v1 after the first miss and v2 after expiry.
        Func<string> load = () => "v" + ++calls;
        var expiry = TimeSpan.FromMilliseconds(300);

        Assert.Equal("v1", cache.Get("fw:a", load, expiry));
        Assert.Equal("v1", cache.Get("fw:a", load, expiry));
        Assert.Equal("v1", cache.Get<string>("fw:a"));
        // Sleeping 500 ms outlasts the 300 ms expiry, so the next read finds nothing and the
        // loader runs a second time.
        Thread.Sleep(500);
        Assert.Null(cache.Get<string>("fw:a"));
        Assert.Equal("v2", cache.Get("fw:a", load, expiry));

        // A null result is not kept; Set overwrites a held key; removal by prefix.
        Assert.Null(cache.Get<string>("fw:null", () => null));
        cache.Set("fw:a", "other");
        Assert.Equal("other", cache.Get<string>("fw:a"));
        cache.Set("fx:b", "b", TimeSpan.FromMinutes(1));
        cache.RemoveByPrefix("fw:");
        Assert.Null(cache.Get<string>("fw:a"));
        Assert.Equal("b", cache.Get<string>("fx:b"));
    }

    [Fact]
    public void SettingsManagerReadsTheAppConfig()
    {
        // The test host is the entry program: point the configuration at this assembly's App.config.
        AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", typeof(FrameworkTests).Assembly.Location + ".config");
        ISettingsManager settings = new SettingsManager();

        Assert.Equal(TimeSpan.FromMinutes(30), settings.GetAccessTokenExp());
        Assert.True(settings.GetSettingAsBool("Feature.Enabled"));
        Assert.Equal("fallback", settings.GetSettingOrDefault("Missing", "fallback"));
        // GetCacheProfile returns a lookup by profile name. The Reports entry is expected to read
        // 600 from App.config.
        Assert.Equal(600, settings.GetCacheProfile()["Reports"]);
        // Reading an absent key as an int throws ArgumentNullException instead of giving a
        // default, unlike GetSettingOrDefault above.
        Assert.Throws<ArgumentNullException>(() => settings.GetSettingAsInt("Missing"));
    }

    public class Order { public Payment? Status { get; set; } }
    public class OrderDto { public Invoice? Status { get; set; } public string StatusName { get; set; } }

    [Fact]
    public void ResolversMapNullableAndLocalizedEnums()
    {
        // Both members are computed by calling the resolvers directly inside MapFrom, with the
        // source Status as the member value and null or default as the destination value.
        var mapper = new MapperConfiguration(cfg => cfg.CreateMap<Order, OrderDto>()
            .ForMember(d => d.Status, o => o.MapFrom((s, d, m, ctx) => new NullableEnumResolver<Payment, Invoice>().Resolve(s.Status, null, m, ctx)))
            .ForMember(d => d.StatusName, o => o.MapFrom((s, d, m, ctx) => new LocalizedEnumResolver<Payment, Invoice>().Resolve(s.Status, default, m, ctx))))
            .CreateMapper();

        var paid = mapper.Map<OrderDto>(new Order { Status = Payment.Paid });
        Assert.Equal(Invoice.Paid, paid.Status);
        Assert.Equal("Paid in full", paid.StatusName);
        Assert.Equal("Open", mapper.Map<OrderDto>(new Order { Status = Payment.Open }).StatusName);
        // With no Status set, both resolvers give null, not the first Invoice member or an empty
        // string.
        var none = mapper.Map<OrderDto>(new Order());
        Assert.Null(none.Status);
        Assert.Null(none.StatusName);
    }
}
