// Stand-in back end: the address book, the seeded contacts of the signed-in user's customer.
// Numbers are stored sanitized; a contact without a name or number is refused.
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Helpers;

namespace CallCenter.Server;

public static class ContactEndpoints
{
    public static void MapContactEndpoints(this WebApplication app)
    {
        app.MapGet("/api/contacts", (string? search, HttpContext context, StubState state) =>
        {
            var customerId = context.User().CustomerId;
            lock (state.Lock)
                return Results.Ok(state.Contacts.Where(c => c.CustomerId == customerId && Matches(c, search?.Trim()))
                    .OrderBy(c => c.FullName).Select(ToDto).ToList());
        });

        app.MapGet("/api/contacts/favorites", (HttpContext context, StubState state) =>
        {
            var customerId = context.User().CustomerId;
            lock (state.Lock)
                return Results.Ok(state.Contacts.Where(c => c.CustomerId == customerId && c.IsFavorite)
                    .OrderBy(c => c.FullName).Select(ToDto).ToList());
        });

        app.MapPost("/api/contacts/{id:int}/favorite", (int id, HttpContext context, StubState state) =>
        {
            lock (state.Lock)
            {
                var contact = Find(state, context, id);
                if (contact is null) return Results.NotFound();
                contact.IsFavorite = !contact.IsFavorite;
                return Results.Ok(ToDto(contact));
            }
        });

        app.MapPost("/api/contacts", (CrmContactSimpleDto dto, HttpContext context, StubState state) =>
        {
            var contact = new StubContact { CustomerId = context.User().CustomerId };
            if (!Apply(contact, dto)) return Results.BadRequest(new OperationResult { ErrorMessage = "Isim ve numara zorunludur." });
            lock (state.Lock)
            {
                contact.Id = state.NextId(state.Contacts, c => c.Id);
                state.Contacts.Add(contact);
            }
            return Results.Ok(ToDto(contact));
        });

        app.MapPut("/api/contacts/{id:int}", (int id, CrmContactSimpleDto dto, HttpContext context, StubState state) =>
        {
            lock (state.Lock)
            {
                var contact = Find(state, context, id);
                if (contact is null) return Results.NotFound();
                if (!Apply(contact, dto)) return Results.BadRequest(new OperationResult { ErrorMessage = "Isim ve numara zorunludur." });
                return Results.Ok(ToDto(contact));
            }
        });

        app.MapDelete("/api/contacts/{id:int}", (int id, HttpContext context, StubState state) =>
        {
            lock (state.Lock)
            {
                var contact = Find(state, context, id);
                if (contact is null) return Results.NotFound();
                state.Contacts.Remove(contact);
                return Results.Ok();
            }
        });
    }

    /// <summary>Name, number or company contains the text, ignoring case; an empty text matches all.</summary>
    private static bool Matches(StubContact c, string? search) =>
        string.IsNullOrEmpty(search) || new[] { c.FullName, c.PhoneNumber, c.Company }
            .Any(field => field?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);

    private static StubContact? Find(StubState state, HttpContext context, int id) =>
        state.Contacts.FirstOrDefault(c => c.Id == id && c.CustomerId == context.User().CustomerId);

    /// <summary>Copies the sent fields with the number sanitized; false (nothing copied) without a name or number.</summary>
    private static bool Apply(StubContact contact, CrmContactSimpleDto dto)
    {
        var phone = PhoneHelper.Sanitize(dto.PhoneNumber);
        if (string.IsNullOrWhiteSpace(dto.FullName) || phone.Length == 0) return false;
        contact.FullName = dto.FullName.Trim();
        contact.PhoneNumber = phone;
        contact.Company = string.IsNullOrWhiteSpace(dto.Company) ? null : dto.Company.Trim();
        contact.Email = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email.Trim();
        contact.IsFavorite = dto.IsFavorite;
        return true;
    }

    private static CrmContactSimpleDto ToDto(StubContact c) => new()
    {
        Id = c.Id, FullName = c.FullName, PhoneNumber = c.PhoneNumber, Company = c.Company, Email = c.Email, IsFavorite = c.IsFavorite
    };
}
