/*
 * Decides whether a relay URL points at an official relay node and turns it into the connection
 * target. Every entry point goes through TryMatchBuiltInNode, which asks the manifest client first
 * and then the local config. A match is passed to UpgradeBuiltInEndpointUrl to force a TLS scheme
 * and gets that node's secret and SPKI pins. TryMigrateEndpointUrl rewrites stored URL text, and
 * Resolve builds a ResolvedRelayTarget. A URL with no match is treated as self-hosted. Every
 * method is static and no state is kept between calls.
 */
namespace ValroVio.Protocol
{
    /// <summary>
    /// 官方中继端点与清单/配置匹配、TLS 升级与启动解析的共用逻辑（安卓客户端 / Windows 客户端共用）。
    /// 旧设备若保存了 ws:// 官方地址，仍走官方密码且强制提升为 TLS。
    /// </summary>
    public static class BuiltInRelayEndpointResolver
    {
        /// <summary>
        /// 按端点主机与端口匹配官方主/备中继节点。
        /// </summary>
        public static bool TryMatchNodeInConfig(BuiltInRelayConfig? config, string? rawUrl, out BuiltInRelayNode? matchedNode)
        {
            // The out value is cleared first, so every false return leaves matchedNode null.
            matchedNode = null;
            if (config == null || string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            // Both the input and each node are parsed with the same default port, so a URL with no
            // port is compared as if it named ValroVioConstants.DefaultRelayPort.
            var rawSpec = RelayEndpointSpec.Parse(rawUrl, ValroVioConstants.DefaultRelayPort);
            if (string.IsNullOrEmpty(rawSpec.NormalizedHost))
            {
                return false;
            }

            // Nodes are tried in list order and the first host/port match wins. Entries with a
            // blank Endpoint are skipped.
            foreach (var node in config.Nodes)
            {
                if (string.IsNullOrWhiteSpace(node.Endpoint))
                {
                    continue;
                }

                var nodeSpec = RelayEndpointSpec.Parse(node.Endpoint, ValroVioConstants.DefaultRelayPort);
                if (!rawSpec.MatchesHostPort(nodeSpec))
                {
                    continue;
                }

                matchedNode = node;
                return true;
            }

            // This fallback covers configs that carry only the single Endpoint/Secret fields. A
            // match returns PrimaryNode when it is set; otherwise it returns a node built from
            // those fields and PrimarySpkiPins.
            if (!string.IsNullOrWhiteSpace(config.Endpoint))
            {
                var legacySpec = RelayEndpointSpec.Parse(config.Endpoint, ValroVioConstants.DefaultRelayPort);
                if (rawSpec.MatchesHostPort(legacySpec))
                {
                    matchedNode = config.PrimaryNode ?? new BuiltInRelayNode
                    {
                        Endpoint = config.Endpoint,
                        Secret = config.Secret,
                        SpkiPins = config.PrimarySpkiPins.ToList(),
                    };
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 优先使用 relay-manifest 中的官方节点匹配，其次回退到本地 builtInRelay 配置。
        /// </summary>
        public static bool TryMatchBuiltInNode(
            string? rawUrl,
            BuiltInRelayConfig? builtInRelay,
            RelayManifestClient? manifestClient,
            out BuiltInRelayNode? matchedNode)
        {
            matchedNode = null;
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            // The comparison with true makes a null manifest client count as a miss. On a miss,
            // TryMatchNodeInConfig resets matchedNode before it searches.
            if (manifestClient?.TryMatchBuiltInNode(rawUrl, out matchedNode) == true)
            {
                return true;
            }

            return TryMatchNodeInConfig(builtInRelay, rawUrl, out matchedNode);
        }

        /// <summary>
        /// 将匹配到的官方节点的 endpoint 原始协议强制为 TLS（ws→wss, tcp→tls, wss/tls 保持不变）。
        /// </summary>
        public static string UpgradeBuiltInEndpointUrl(string? rawUrl, BuiltInRelayNode matchedNode)
        {
            // Blank input produces the matched node's own endpoint.
            var input = (rawUrl ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(input))
            {
                return matchedNode.Endpoint.Trim();
            }

            var userSpec = RelayEndpointSpec.Parse(input, ValroVioConstants.DefaultRelayPort);
            var matchedSpec = RelayEndpointSpec.Parse(matchedNode.Endpoint, ValroVioConstants.DefaultRelayPort);

            // 已经是 TLS 模式：原样保留（含 wss/tls）
            if (userSpec.Mode is RelayTransportMode.Tls or RelayTransportMode.Wss)
            {
                return input;
            }

            // ws:// → 替换协议前缀为 wss://（保留 user 输入的主机与端口）
            if (userSpec.Mode == RelayTransportMode.Ws)
            {
                var protoIdx = input.IndexOf("://", StringComparison.Ordinal);
                if (protoIdx > 0)
                {
                    return "wss://" + input[(protoIdx + 3)..];
                }

                return (userSpec with { Mode = RelayTransportMode.Wss }).NormalizedUrl;
            }

            // tcp → 若 matched.Endpoint 已经写 tls:// 则优先对齐，否则强制 fallback tls
            if (matchedSpec.IsTlsMode && !string.IsNullOrWhiteSpace(matchedNode.Endpoint))
            {
                return matchedNode.Endpoint.Trim();
            }

            return (userSpec with { Mode = RelayTransportMode.Tls }).NormalizedUrl;
        }

        /// <summary>
        /// 若用户输入了官方节点的 plain 协议，自动升级为 wss/tls；
        /// 逗号或分号分隔的多端点逐个处理。
        /// </summary>
        public static bool TryMigrateEndpointUrl(
            string? rawUrl,
            BuiltInRelayConfig? builtInRelay,
            RelayManifestClient? manifestClient,
            out string? migratedUrl)
        {
            // migratedUrl starts as the input, or as empty when the input is null, so it is usable
            // even when false is returned. True means the text actually changed.
            migratedUrl = rawUrl ?? string.Empty;
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            if (builtInRelay == null && manifestClient == null)
            {
                return false;
            }

            var input = rawUrl.Trim();
            // Single-endpoint path: true is returned only when the upgraded text differs from the
            // raw input.
            if (!input.Contains(',') && !input.Contains(';'))
            {
                if (TryMatchBuiltInNode(input, builtInRelay, manifestClient, out var node)
                    && node != null)
                {
                    var upgraded = UpgradeBuiltInEndpointUrl(input, node);
                    if (!string.Equals(upgraded, rawUrl, StringComparison.Ordinal))
                    {
                        migratedUrl = upgraded;
                        return true;
                    }
                }

                return false;
            }

            var parts = input.Split(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var changed = false;
            for (var i = 0; i < parts.Length; i++)
            {
                if (!TryMatchBuiltInNode(parts[i], builtInRelay, manifestClient, out var node) || node == null)
                {
                    continue;
                }

                var upgraded = UpgradeBuiltInEndpointUrl(parts[i], node);
                if (!string.Equals(upgraded, parts[i], StringComparison.Ordinal))
                {
                    parts[i] = upgraded;
                    changed = true;
                }
            }

            if (!changed)
            {
                return false;
            }

            migratedUrl = string.Join(",", parts);
            return true;
        }

        /// <summary>
        /// 合并 manifest 下发节点、本地内置配置与保存的明文密码，得到最终中继目标。
        /// </summary>
        public static ResolvedRelayTarget? Resolve(
            string? configuredUrl,
            string? configuredSecret,
            BuiltInRelayConfig? builtInRelay,
            RelayManifestClient? manifestClient = null)
        {
            // The manifest's primary node takes precedence over the config's PrimaryNode. Either
            // is used only when no URL is configured.
            var manifestNode = manifestClient?.GetActivePrimaryNode();
            var effective = manifestNode ?? builtInRelay?.PrimaryNode;

            if (string.IsNullOrWhiteSpace(configuredUrl))
            {
                if (effective == null || string.IsNullOrWhiteSpace(effective.Endpoint))
                {
                    return null;
                }

                return new ResolvedRelayTarget(
                    effective.Endpoint.Trim(),
                    effective.Secret,
                    IsBuiltIn: true,
                    RelayTlsOptions.BuiltInPinned(effective.SpkiPins),
                    effective,
                    WasUpgradedFromPlaintext: false);
            }

            var url = configuredUrl.Trim();
            if (TryMatchBuiltInNode(url, builtInRelay, manifestClient, out var matchedNode)
                && matchedNode != null)
            {
                var normalizedUrl = UpgradeBuiltInEndpointUrl(url, matchedNode);
                // The comparison ignores case, so a result that differs from the input only in
                // letter case is not reported as an upgrade from plaintext.
                var wasUpgraded = !string.Equals(normalizedUrl, url, StringComparison.OrdinalIgnoreCase);
                // A non-blank node secret overrides the saved one; the saved secret is only a
                // fallback for official nodes.
                var secret = !string.IsNullOrWhiteSpace(matchedNode.Secret)
                    ? matchedNode.Secret
                    : (configuredSecret ?? string.Empty).Trim();

                return new ResolvedRelayTarget(
                    normalizedUrl,
                    secret,
                    IsBuiltIn: true,
                    RelayTlsOptions.BuiltInPinned(matchedNode.SpkiPins),
                    matchedNode,
                    WasUpgradedFromPlaintext: wasUpgraded);
            }

            // With no official match, the URL is treated as self-hosted: it is kept as typed
            // (trimmed), paired with the saved secret, and gets no node and no pins.
            return new ResolvedRelayTarget(
                url,
                (configuredSecret ?? string.Empty).Trim(),
                IsBuiltIn: false,
                RelayTlsOptions.SelfHosted,
                null,
                false);
        }
    }
}
