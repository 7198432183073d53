/*
 * Keeps the API description as one fixed JSON text in OpenAPI 3.0.3 form. It declares a bearer
 * scheme under components and a top-level security rule that applies that scheme to every path. A
 * paths map gives each route and verb only a summary. Nothing in the class builds, parses or
 * checks the text at run time, so the listed routes change only when this text is edited, and the
 * JSON has to be kept well-formed by hand.
 */
namespace Elvitia.Mail.Host;

/// <summary>
/// Internal and static with one const member, so the text is fixed at compile time and readable
/// only from inside the same assembly; the const value is folded into each place that uses it.
/// </summary>
internal static class OpenApiDocument
{
    /// <summary>
    /// A raw string literal: the three-quote delimiters let the JSON keep its double quotes
    /// unescaped, and because the closing delimiter sits at column zero, no leading whitespace is
    /// stripped from any line. The top-level security array requires the bearer scheme on every
    /// operation; /health, /openapi.json and /.well-known/elvitia-mail opt out with an empty
    /// security array, which OpenAPI reads as no authentication. Only GET /v1/me/messages declares
    /// parameters: folder as a string, and top and skip as integers, all in the query. No entry
    /// carries request or response schemas.
    /// </summary>
    public const string Json = """
{
  "openapi": "3.0.3",
  "info": { "title": "Elvitia Mail", "version": "1", "description": "First-party mailbox API. Poll, not webhooks. aud=elvitia-mail." },
  "components": {
    "securitySchemes": {
      "bearer": { "type": "http", "scheme": "bearer" }
    }
  },
  "security": [{ "bearer": [] }],
  "paths": {
    "/health": { "get": { "summary": "Readiness", "security": [] } },
    "/openapi.json": { "get": { "summary": "This document", "security": [] } },
    "/.well-known/elvitia-mail": { "get": { "summary": "Discovery (ssoAudience)", "security": [] } },
    "/v1/me": { "get": { "summary": "Personal mailbox profile" } },
    "/v1/admin/outbound": { "get": { "summary": "Admin: effective EHLO name, retry policy, queue counts, pending and bounced jobs" } },
    "/v1/admin/outbound/probe": { "post": { "summary": "Admin: per-MX CONNECT, banner, EHLO, QUIT through the outbound proxy; never MAIL/RCPT/DATA" } },
    "/v1/me/mailboxes": { "get": { "summary": "Personal + shared switcher" } },
    "/v1/me/mailFolders": {
      "get": { "summary": "List folders" },
      "post": { "summary": "Create custom folder" }
    },
    "/v1/me/mailFolders/{id}": {
      "patch": { "summary": "Rename or reparent" },
      "delete": { "summary": "Delete empty custom folder" }
    },
    "/v1/me/messages": {
      "get": { "summary": "List messages", "parameters": [
        { "name": "folder", "in": "query", "schema": { "type": "string" } },
        { "name": "top", "in": "query", "schema": { "type": "integer" } },
        { "name": "skip", "in": "query", "schema": { "type": "integer" } }
      ]},
      "post": { "summary": "Create draft" }
    },
    "/v1/me/messages/{id}": {
      "get": { "summary": "Get message" },
      "patch": { "summary": "Flags or rewrite draft" },
      "delete": { "summary": "Trash, then purge" }
    },
    "/v1/me/messages/{id}/raw": { "get": { "summary": "message/rfc822" } },
    "/v1/me/messages/{id}/body": { "get": { "summary": "Text or HTML body" } },
    "/v1/me/messages/{id}/send": { "post": { "summary": "Send draft" } },
    "/v1/me/messages/{id}/move": { "post": { "summary": "Move to folder" } },
    "/v1/me/messages/{id}/reply": { "post": { "summary": "Create reply draft" } },
    "/v1/me/messages/{id}/attachments": {
      "get": { "summary": "List attachments" },
      "post": { "summary": "Add to draft" }
    },
    "/v1/me/sendMail": { "post": { "summary": "One-shot send" } },
    "/v1/me/search": { "get": { "summary": "Token AND search" } },
    "/v1/me/allowlist": { "get": { "summary": "Bot send allowlist" }, "put": { "summary": "Replace bot send allowlist" } },
    "/v1/me/aliases": { "get": { "summary": "Mailbox aliases" }, "put": { "summary": "Replace mailbox aliases" } },
    "/v1/me/delta": { "get": { "summary": "change_log cursor" } },
    "/v1/me/events": {
      "get": { "summary": "Window query" },
      "post": { "summary": "Create event" }
    },
    "/v1/me/events/{id}": {
      "get": { "summary": "Event + attendees" },
      "patch": { "summary": "Update (bumps SEQUENCE)" },
      "delete": { "summary": "Cancel" }
    },
    "/v1/me/events/{id}/accept": { "post": { "summary": "RSVP accept" } },
    "/v1/me/events/{id}/decline": { "post": { "summary": "RSVP decline" } },
    "/v1/me/events/{id}/tentativelyAccept": { "post": { "summary": "RSVP tentative" } },
    "/v1/mailboxes/{mailboxId}": { "get": { "summary": "Same resources as /v1/me, scoped" } },
    "/v1/domains": { "get": { "summary": "Hosted mailbox domains" }, "put": { "summary": "Claim a domain for this account" } },
    "/v1/domains/{domain}": { "delete": { "summary": "Release a domain; disables every mailbox on it" } },
    "/v1/users": { "get": { "summary": "Admin list" }, "post": { "summary": "Provision personal, bot, or shared" } },
    "/v1/users/{id}": { "get": { "summary": "Mailbox + members" }, "patch": { "summary": "Display name or disable; enable requires the domain to still be hosted" }, "delete": { "summary": "Owner or admin: delete mailbox, messages, blobs, and mailbox PATs" } },
    "/v1/users/{id}/tokens": { "post": { "summary": "Admin: mint a mailbox PAT (secret shown once; SHA-256 stored)" } },
    "/v1/tokens": { "get": { "summary": "Admin: list PAT prefixes and emails (no secrets)" }, "post": { "summary": "Mint Owner or Admin PAT (secret shown once)" } },
    "/v1/tokens/{id}": { "delete": { "summary": "Owner or admin: delete a PAT by id" } },
    "/admin": { "get": { "summary": "Browser admin console (Elvitia SSO cookie or admin PAT)" } },
    "/v1/users/{id}/members": { "put": { "summary": "Replace members" } },
    "/v1/mailboxes/{mailboxId}/allowlist": { "get": { "summary": "Bot send allowlist" }, "put": { "summary": "Replace bot send allowlist (owner or admin)" } },
    "/v1/mailboxes/{mailboxId}/aliases": { "get": { "summary": "Mailbox aliases" }, "put": { "summary": "Replace mailbox aliases (owner or admin)" } }
  }
}
""";
}
