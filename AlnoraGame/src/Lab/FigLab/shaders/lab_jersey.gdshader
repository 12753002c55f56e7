// Figure lab · jersey: the chest (part 0) and the sleeves (part 1) in the toon bands of
// lab_toon. On the chest: the placket down the front, the collar trim in the sleeve colour,
// the skin at the neck opening, the wordmark across the front and the number on the back.
// The number texture is drawn by LabNumTex: red is the outline, green the fill.
// Chest UV: x = arc length around the section from the front centre (-v0 at the back, through
// the right side, 0 at the front, +v0 back again through the left side), y = height (m);
// UV2.x = v0, UV2.y = 1 on the end caps. Sleeve UV2.x = 1 on the hem and lining.
shader_type spatial;
render_mode unshaded, cull_back;

uniform int part = 0;
uniform vec4 albedo : source_color = vec4(0.95, 0.95, 0.93, 1.0);
uniform vec4 sleeve_col : source_color = vec4(0.1, 0.2, 0.5, 1.0);
uniform vec4 placket_col : source_color = vec4(0.6, 0.6, 0.6, 1.0);
uniform vec4 skin_col : source_color = vec4(0.6, 0.4, 0.3, 1.0);
uniform vec4 num_col : source_color = vec4(0.1, 0.2, 0.5, 1.0);
uniform vec4 num_line : source_color = vec4(0.96, 0.95, 0.92, 1.0);
uniform bool has_wm = false;
uniform sampler2D wordmark : source_color, filter_linear_mipmap;
uniform bool has_num = false;
uniform sampler2D number : filter_linear_mipmap;
uniform float num_fs = 256.0;
uniform vec3 sun_dir = vec3(-0.55, 1.0, -0.42);
uniform float focal_px = 4000.0;
uniform float px_scale = 1.0;
uniform float shade : hint_range(0.0, 1.0) = 0.72;
uniform float placket_w = 0.012;
uniform float collar_z = 0.47;
uniform float num_h = 0.2;
uniform float num_top = 0.41;
uniform float wm_w = 0.26;
uniform float wm_top = 0.36;

void fragment() {
	vec3 col = albedo.rgb;
	if (part == 0) {
		float u = UV.x, z = UV.y, v0 = UV2.x;
		if (UV2.y > 0.5) {
			// The top cap is the neck opening.
			col = z > collar_z ? skin_col.rgb : albedo.rgb;
		} else {
			if (abs(u) < placket_w && z < collar_z) col = placket_col.rgb;
			if (z >= collar_z) col = sleeve_col.rgb;
			if (has_wm) {
				vec2 ts = vec2(textureSize(wordmark, 0));
				float h = wm_w * ts.y / max(ts.x, 1.0);
				vec2 t = vec2(0.5 + u / wm_w, (wm_top - z) / h);
				if (t.x > 0.0 && t.x < 1.0 && t.y > 0.0 && t.y < 1.0) {
					vec4 w = texture(wordmark, t);
					col = mix(col, w.rgb, w.a);
				}
			}
			if (has_num) {
				// Across the back, left to right as seen from behind.
				float bx = u < 0.0 ? u + v0 : u - v0;
				vec2 ts = vec2(textureSize(number, 0));
				float w = num_h * ts.x / max(ts.y, 1.0);
				vec2 t = vec2(0.5 + bx / w, (num_top - z) / num_h);
				if (t.x > 0.0 && t.x < 1.0 && t.y > 0.0 && t.y < 1.0) {
					vec3 n = texture(number, t).rgb;
					col = mix(col, num_line.rgb, n.r);
					col = mix(col, num_col.rgb, n.g);
				}
			}
		}
	} else if (UV2.x > 0.5) {
		// Hem and lining, the inside of the sleeve.
		col = albedo.rgb * 0.8;
	}
	vec3 l = normalize((VIEW_MATRIX * vec4(sun_dir, 0.0)).xyz);
	float lit = step(0.05, dot(normalize(NORMAL), l));
	ALBEDO = col * mix(shade, 1.0, lit);
}
