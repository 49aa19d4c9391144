// Placeholder: the user-interface script of the Gemstone-RPC-STTP high-speed data channel.
